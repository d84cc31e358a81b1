/*
 * Shows the progress and failure state of a request, bound to RequestState properties on the
 * inherited binding context. An upper container holds an optional activity indicator, a retrying
 * message and a Cancel button. A lower container holds an error message for each kind of failure,
 * the error details and a Retry button. Each part shows or hides by its own RequestState flag, so
 * the view keeps no state of its own.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using Microsoft.Maui.Layouts;
using Microsoft.Maui;

namespace rallavio
{
    public class RequestStateView : ContentView
    {
        public RequestStateView(bool showActivityIndicator = true)
        {
            var stateView = new StackLayout()
            {
                Padding = new Thickness(10),
                Spacing = 0,
                BackgroundColor = Colors.White,
                IsVisible = false
            };
            var innerView = new StackLayout()
            {
                Padding = new Thickness(10),
                Spacing = 0,
                BackgroundColor = Colors.White
            };
            // With the indicator, the upper container shows only while IsBusy is true, so the
            // retrying text and Cancel button need both IsBusy and IsRetrying. Without it, the
            // container keeps IsVisible false, and those two stay hidden as well.
            if (showActivityIndicator)
            {
                var actIndicator = new ActivityIndicator
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                };
                // The indicator is enabled, shown and spinning only while IsBusy is true, with all
                // three driven by the same property.
                actIndicator.SetBinding(VisualElement.IsEnabledProperty, nameof(RequestState.IsBusy));
                actIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(RequestState.IsBusy));
                actIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(RequestState.IsBusy));

                stateView.SetBinding(StackLayout.IsVisibleProperty, nameof(RequestState.IsBusy));
                stateView.Children.Add(actIndicator);
            }

            var retrying = new Label() { Text = "Could not connect\n\tRetrying...", HorizontalOptions = LayoutOptions.CenterAndExpand };
            retrying.SetBinding(Label.IsVisibleProperty, nameof(RequestState.IsRetrying));
            stateView.Children.Add(retrying);

            var cancelButton = new ZALRARELButton()
            {
                Text = "Cancel",
                TextColor = Configuration.SECONDARY_BUTTON_COLOR,
                BackgroundColor = Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
                BorderColor = Configuration.SECONDARY_BUTTON_COLOR,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                MinimumHeightRequest = 44,
                MinimumWidthRequest = 80,
                Padding = new Thickness(8, 10),
                IsVisible = false
            };
            // Label.IsVisibleProperty is the IsVisibleProperty inherited from VisualElement, so
            // this binding works on a button; Cancel appears only while IsRetrying is true.
            cancelButton.SetBinding(Label.IsVisibleProperty, nameof(RequestState.IsRetrying));
            cancelButton.SetBinding(Button.CommandProperty, nameof(RequestState.CancelCommand));

            var retryButton = new ZALRARELButton()
            {
                Text = "Retry",
                TextColor = Configuration.SECONDARY_BUTTON_COLOR,
                BackgroundColor = Configuration.WIDE_BUTTON_BACKGROUND_COLOR,
                BorderColor = Configuration.SECONDARY_BUTTON_COLOR,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                MinimumHeightRequest = 44,
                MinimumWidthRequest = 80,
                Padding = new Thickness(8, 10),
                IsVisible = false
            };
            // Retry appears once AttemptsReached is true, the same flag that shows the lower
            // container. It is created here but added last, so it sits under the error texts.
            retryButton.SetBinding(Label.IsVisibleProperty, nameof(RequestState.AttemptsReached));
            retryButton.SetBinding(Button.CommandProperty, nameof(RequestState.RetryCommand));

            stateView.Children.Add(cancelButton);

            innerView.SetBinding(Label.IsVisibleProperty, nameof(RequestState.AttemptsReached));

            var errorNetworkLabel = new Label() { Text = MessageUtil.getValue("message.networkerror") };
            errorNetworkLabel.SetBinding(Label.IsVisibleProperty, nameof(RequestState.HasNetworkError));
            innerView.Children.Add(errorNetworkLabel);

            // Server errors show the same message key as network errors; only the flag that makes
            // each label visible differs.
            var errorServerLabel = new Label() { Text = MessageUtil.getValue("message.networkerror") };
            errorServerLabel.SetBinding(Label.IsVisibleProperty, nameof(RequestState.HasServerError));
            innerView.Children.Add(errorServerLabel);

            var errorUnknownLabel = new Label() { Text = MessageUtil.getValue("message.unknownerror") };
            errorUnknownLabel.SetBinding(Label.IsVisibleProperty, nameof(RequestState.HasUnknownError));
            innerView.Children.Add(errorUnknownLabel);

            var errorDetails = new Label()
            {
                Text = "",
                FontSize = AppUtil.FontSizeSmall,
                TextColor = AppUtil.COLOR_EXTRA_TEXT,
                MaxLines = 3
            };
            errorDetails.SetBinding(Label.TextProperty, nameof(RequestState.ErrorDetails));
            // The text and the visibility both come from ErrorDetails, with visibility going
            // through NotNullConverter; MaxLines 3 limits long details to three lines.
            errorDetails.SetBinding(Label.IsVisibleProperty, nameof(RequestState.ErrorDetails), converter: new Converters.NotNullConverter());
            innerView.Children.Add(errorDetails);

            innerView.Children.Add(retryButton);

            // The upper container comes first, so the progress and retrying parts sit above the
            // error block.
            var layout = new StackLayout();
            layout.Children.Add(stateView);
            layout.Children.Add(innerView);
            this.Content = layout;
        }
    }
}
