/*
 * Builds the top of a form step: a light panel with the current group's title and description,
 * followed directly by a breadcrumb view built from the same view model. Title and description
 * follow CurrentFormGroup through binding paths, so they change when the group changes without
 * rebuilding the header.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using rallavio.ViewModels;

namespace rallavio.Views.ContactRequestViews;

public class FormHeaderView : ContentView
{
    public FormHeaderView(FormViewModel vm)
    {
        var breadcrumbView = new BreadcrumbView(vm);
        var labelTitle = new Label { TextColor = Color.FromArgb("#434343"), FontSize = 16 };
        // The path goes through CurrentFormGroup, so the text refreshes when that property
        // changes.
        labelTitle.SetBinding(Label.TextProperty, "CurrentFormGroup.title");
        var labelDescription = new Label { TextColor = Color.FromArgb("#939393"), FontSize = 12 };
        labelDescription.SetBinding(Label.TextProperty, "CurrentFormGroup.description");

        StackLayout stackLayout = new()
        {
            Spacing = 8,
            BackgroundColor = AppUtil.LIGHTER_BACKGROUND,
            Padding = new Thickness(32, 9, 32, 15),
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                labelTitle,
                labelDescription,
            }
        };

        // Zero spacing and padding keep the breadcrumb flush against the bottom of the title
        // panel.
        StackLayout mainStackLayout = new()
        {
            Spacing = 0,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(0, 0, 0, 0),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                stackLayout,
                breadcrumbView
            }
        };

        VerticalOptions = LayoutOptions.Start;
        HorizontalOptions = LayoutOptions.FillAndExpand;
        Content = mainStackLayout;
    }
}
