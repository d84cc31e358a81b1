/*
 * View models ask for alerts through IDialogService, and DialogService shows them with
 * DisplayAlert on the page given to its constructor.
 */
namespace rallavio;

public interface IDialogService
{
    Task ShowError(string message, string title, string buttonText, Action afterHideCallback);
    Task<bool> ShowConfirm(string message, string title, string buttonConfirmText, string buttonCancelText);
}

/// <summary>
/// Shows view-model dialogs as alerts on the page that owns the view model.
/// </summary>
public class DialogService : IDialogService
{
    readonly Page _page;

    public DialogService(Page page)
    {
        _page = page;
    }

    public async Task ShowError(string message, string title, string buttonText, Action afterHideCallback)
    {
        await _page.DisplayAlert(title, message, buttonText);
        // Runs only after the user dismisses the alert; a null callback is skipped.
        afterHideCallback?.Invoke();
    }

    public Task<bool> ShowConfirm(string message, string title, string buttonConfirmText, string buttonCancelText)
    {
        // The task yields true when the confirm button is pressed and false for the cancel button.
        return _page.DisplayAlert(title, message, buttonConfirmText, buttonCancelText);
    }
}
