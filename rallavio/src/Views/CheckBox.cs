namespace rallavio;

/// <summary>
/// The app's checkbox: a tap (or Toggle/setStatus) asks OnChange, whose answer becomes the new
/// state. Setting IsChecked directly does not call OnChange. Value carries the caller's item.
/// </summary>
public class CheckBox : ContentView
{
    public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay,
        propertyChanged: (b, o, n) => ((CheckBox)b).box.IsChecked = (bool)n);

    readonly Microsoft.Maui.Controls.CheckBox box = new() { InputTransparent = true };

    public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    public Color Color { get => box.Color; set => box.Color = value; }
    public object Value { get; set; }
    public Func<bool, Task<bool>> OnChange { get; set; }

    public CheckBox()
    {
        Content = box;
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await Toggle()) });
    }

    public CheckBox getCheckBox(bool? status = null)
    {
        if (status.HasValue) IsChecked = status.Value;
        return this;
    }

    public bool getStatus() => IsChecked;

    public Task Toggle() => setStatus(!IsChecked);

    public async Task setStatus(bool status)
    {
        IsChecked = OnChange == null ? status : await OnChange(status);
    }
}
