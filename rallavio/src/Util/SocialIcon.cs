/*
 * Pairs an icon image source with a command; both are set once, in the constructor.
 */
using System.Windows.Input;

namespace rallavio.Util;

public class SocialIcon {
    public string Source { get; private set; }
    public ICommand Command { get; private set; }

    public SocialIcon(string source, ICommand command)
    {
        Source = source;
        Command = command;
    }
}
