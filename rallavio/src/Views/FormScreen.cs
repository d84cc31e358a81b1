/*
 * Page that shows a single form: a navigation bar on top, and below it, once the page has been
 * pushed, a stack holding a header, the questions and a footer. AfterPush loads the form groups
 * when the form is still missing, passes any failure to ProcessException, and then builds the
 * content. While the page is showing, it listens to a keyboard service and shrinks the middle
 * stack to fit above the keyboard. It stops listening when the page is popped.
 */
using rallavio.Services;
using rallavio.Util;
using rallavio.ViewModels;
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace rallavio.Views
{
    public class FormScreen : ZALRARELContentPage
    {
        private readonly StackLayout _navigationLayout;
        private readonly StackLayout parentLayout;
        protected ActivityIndicator _indicator;
        private readonly FormViewModel _vm;
        private StackLayout _middle;

        public FormScreen(FormViewModel viewModel)
        {
            _vm = viewModel;
            BindingContext = viewModel;
            NavigationPage.SetHasNavigationBar(this, false);
            // The second child of the navigation layout is treated as the title label: it stays
            // hidden until a form name is known.
            _navigationLayout = new NavigationUtil().Navigate(true, _vm.FormColor, "Form", null, _vm.Form?.info_link, null);

            ((Label)_navigationLayout.Children[1]).IsVisible = false;

            _indicator = new ActivityIndicator
            {
                IsRunning = false,
                IsVisible = false,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            parentLayout = new StackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                BackgroundColor = Colors.White,
                Spacing = 0,
                Children =
                {
                    _navigationLayout,
                }
            };

            // When the form is already loaded, its name is shown now; otherwise AfterPush sets it
            // after loading.
            var text = _navigationLayout?.Children[1] as Label;
            if (text != null)
            {
                if (_vm?.Form != null)
                {
                    text.IsVisible = true;
                    text.Text = _vm.Form.name;
                }
            }

            Content = parentLayout;
        }

        private void GetPageContent()
        {
            _middle = new StackLayout();
            var formHeaderView = new ContactRequestViews.FormHeaderView(_vm);
            // The header's visibility follows the ShowHeader property of the binding context,
            // which is the view model.
            formHeaderView.SetBinding(VisualElement.IsVisibleProperty, "ShowHeader");
            _middle.Children.Add(formHeaderView);
            _middle.Children.Add(new ContactRequestViews.QuestionContainer(_vm, this));
            _middle.Children.Add(new ContactRequestViews.FormFooterView(_vm));

            parentLayout.Children.Add(_middle);
        }

        private void KeyboardShowing(object sender, KeyboardHeightEventArgs e)
        {
            // Keyboard events can arrive before AfterPush has built the middle stack.
            if (_middle == null)
            {
                return;
            }

            if (!e.Showing)
            {
                // If the keyboard is no longer shown, always reset the HeightRequest because we don't know what's the current one now.
                _middle.HeightRequest = -1;
                return;
            }

            // The middle stack gets whatever height is left above the keyboard: a page height of
            // 800, a bar of 60 and a keyboard of 300 leave 440.
            _middle.HeightRequest = Height - (_navigationLayout.Height + e.Height);
        }

        public override async Task<bool> AfterPush()
        {
            if (_vm.Form == null)
            {
                try
                {
                    // Only a missing form triggers loading. Web errors and other errors are
                    // captured separately so that ProcessException can tell them apart.
                    await _vm.GetFormGroups();
                }
                catch (System.Net.WebException ex)
                {
                    CapturedWebException = ExceptionDispatchInfo.Capture(ex);
                }
                catch (Exception ex)
                {
                    CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                }
                await ProcessException(true, true);

                // Execution carries on after ProcessException returns; the title is updated only
                // if loading produced a form.
                var label = _navigationLayout?.Children[1] as Label;
                if (label != null)
                {
                    if (_vm?.Form != null)
                    {
                        label.IsVisible = true;
                        label.Text = _vm.Form.name;
                    }
                }
            }

            try
            {
                // The view model's AfterPush runs before the content is built. Any failure in
                // either step is reported, and the method returns false.
                _vm.AfterPush();
                GetPageContent();
                return true;
            }
            catch (Exception ex)
            {
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                await ProcessException(true, true);
                return false;
            }
        }

        public override Task<bool> AfterAppearing()
        {
            var keyboardService = DependencyService.Get<IKeyboardNotificationService>();
            if (keyboardService != null)
            {
                // Subscribes on each appearance; AfterPop removes the handler again.
                keyboardService.KeyboardShowing += KeyboardShowing;
            }
            return base.AfterAppearing();
        }

        public override Task<bool> AfterPop()
        {
            var keyboardService = DependencyService.Get<IKeyboardNotificationService>();
            if (keyboardService != null)
            {
                keyboardService.KeyboardShowing -= KeyboardShowing;
            }
            return base.AfterPop();
        }
    }
}
