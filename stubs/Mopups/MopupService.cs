// Stand-in for Mopups' popup navigation (package not served here). Each popup is pushed as a
// modal page on the first window's page, and PopupStack lists the popups still shown.
using Mopups.Interfaces;
using Mopups.Pages;

namespace Mopups.Interfaces
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
        Task PopAllAsync(bool animate = true);
    }
}

namespace Mopups.Services
{
    public class MopupService : IPopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new MopupService();

        readonly List<PopupPage> stack = new();

        // Popups closed as plain modal pages (for example by Back) leave the stack too.
        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                stack.RemoveAll(p => !Navigation.ModalStack.Contains(p));
                return stack.ToList();
            }
        }

        static INavigation Navigation => Application.Current.Windows[0].Page.Navigation;

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            await Navigation.PushModalAsync(page, animate);
            stack.Add(page);
        }

        public async Task PopAsync(bool animate = true)
        {
            if (PopupStack.Count == 0)
                throw new IndexOutOfRangeException("No popup in PopupStack");
            var page = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            if (Navigation.ModalStack.LastOrDefault() == page)
                await Navigation.PopModalAsync(animate);
        }

        public async Task PopAllAsync(bool animate = true)
        {
            if (PopupStack.Count == 0)
                throw new IndexOutOfRangeException("No popup in PopupStack");
            while (PopupStack.Count > 0)
                await PopAsync(animate);
        }
    }
}
