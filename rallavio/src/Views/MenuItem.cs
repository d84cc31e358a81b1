/*
 * One menu entry: display text and the command a tap runs.
 */
using rallavio.Util;
using System.Windows.Input;

namespace rallavio.Views;

public class MenuItem : BindableBase
{
    public string Text { get; set; }

    public ICommand Command { get; set; }
}
