namespace rallavio;

/// <summary>
/// The Add overloads of the older AbsoluteLayout: at a position with automatic size, or in bounds
/// with layout flags.
/// </summary>
public static class AbsoluteLayoutExtensions
{
    public static void Add(this AbsoluteLayout layout, IView view, Point position) =>
        layout.Add(view, new Rect(position, new Size(AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize)));

    public static void Add(this AbsoluteLayout layout, IView view, Rect bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None)
    {
        layout.Add(view);
        layout.SetLayoutBounds(view, bounds);
        layout.SetLayoutFlags(view, flags);
    }
}
