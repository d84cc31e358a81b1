/*
 * Builds the bottom bar of a form step: a back button at the left and a next button pushed to the
 * right. Both buttons take their visibility, label, placement and commands from bindings on the
 * inherited binding context. The constructor reads only FormColor from the view model directly, so
 * everything else updates through binding paths.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using rallavio.Util;
using rallavio.ViewModels;

namespace rallavio.Views.ContactRequestViews;

public class FormFooterView : ContentView
{
    public FormFooterView(FormViewModel vm)
    {
        VerticalOptions = LayoutOptions.End;
        HorizontalOptions = LayoutOptions.FillAndExpand;

        var backButton = FormQuestionUtil.ButtonControl(MessageUtil.getValue("button.back"), vm.FormColor);
        backButton.HorizontalOptions = LayoutOptions.Start;
        backButton.SetBinding(IsVisibleProperty, "BackVisibility", BindingMode.OneWay);
        backButton.SetBinding(Button.CommandProperty, "BackButtonClicked");

        // The next button inverts the back button's styling, with white text on a FormColor
        // background that replaces the white background ButtonControl sets.
        var addFormButton = FormQuestionUtil.ButtonControl(MessageUtil.getValue("button.next"), Colors.White);
        addFormButton.BackgroundColor = vm.FormColor;
        addFormButton.HorizontalOptions = LayoutOptions.EndAndExpand;
        addFormButton.SetBinding(Button.TextProperty, "CurrentFormGroup.save_button_label");
        // Once resolved, this binding replaces the EndAndExpand placement set above, just as the
        // bound label replaces the localized default text.
        addFormButton.SetBinding(View.HorizontalOptionsProperty, "HorizontalOption");
        addFormButton.SetBinding(Button.CommandProperty, "NextButtonClicked");

        var footerGrid = new StackLayout
        {
            VerticalOptions = LayoutOptions.End,
            Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = new Thickness(16, 0, 16, 16)
        };

        footerGrid.Children.Add(backButton);
        footerGrid.Children.Add(addFormButton);

        Margin = new Thickness(0, 3, 0, 0);
        VerticalOptions = LayoutOptions.End;
        HorizontalOptions = LayoutOptions.FillAndExpand;
        Content = footerGrid;
    }
}
