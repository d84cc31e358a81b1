// Stand-in for Mopups' PopupPage (package not served here): a page shown over the current one.
// Without a screen, MopupService shows it as a modal page.
namespace Mopups.Pages;

public class PopupPage : ContentPage
{
    public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
        BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

    public bool CloseWhenBackgroundIsClicked
    {
        get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
        set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
    }

    // What a tap outside the popup's content does (the device stand-in calls this).
    public async Task SendBackgroundClicked()
    {
        if (CloseWhenBackgroundIsClicked && Services.MopupService.Instance.PopupStack.LastOrDefault() == this)
            await Services.MopupService.Instance.PopAsync();
    }
}
