namespace rallavio.Util;

/// <summary>
/// The parameterless form of DebounceCommand&lt;T&gt;; the bound parameter is ignored.
/// </summary>
public class DebounceCommand : DebounceCommand<object>
{
    public DebounceCommand(Action action) : base(_ => action()) { }

    public DebounceCommand(Func<Task> asyncAction) : base(_ => asyncAction()) { }

    public DebounceCommand(Func<object, Task> asyncAction) : base(asyncAction) { }
}
