// Stand-in for Acr.UserDialogs (not served here). Without a screen, toasts and progress go to
// the console; a confirmation is asked through the alert of the page on top (a modal one, else the
// navigation page's current one).
namespace Acr.UserDialogs;

public class UserDialogs
{
    public static UserDialogs Instance { get; } = new UserDialogs();

    // Android passes its activity; nothing needs it here.
    public static void Init(object activity) { }

    public void Toast(string message) => Console.WriteLine($"[toast] {message}");

    // onCancel would be run by the dialog's cancel button, which a console has not got.
    public IProgressDialog Progress(string title = null, Action onCancel = null) => new ProgressDialog(title);

    public Task<bool> ConfirmAsync(string message, string title = null, string okText = "OK", string cancelText = "Cancel")
    {
        var page = Application.Current.Windows[0].Page;
        var current = page.Navigation.ModalStack.LastOrDefault() ?? (page as NavigationPage)?.CurrentPage ?? page;
        return current.DisplayAlertAsync(title, message, okText, cancelText);
    }
}

public interface IProgressDialog
{
    int PercentComplete { get; set; }
    void Show();
    void Hide();
}

public class ProgressDialog : IProgressDialog
{
    readonly string title;
    int percent = -1;

    public ProgressDialog(string title) => this.title = title;

    public int PercentComplete
    {
        get => percent;
        set
        {
            if (value == percent) return;
            percent = value;
            Console.WriteLine($"[progress] {title} {percent}%");
        }
    }

    public void Show() => Console.WriteLine($"[progress] {title}");
    public void Hide() => Console.WriteLine($"[progress] {title} done");
}
