/*
 * Row of schedule view toggles bound to a ScheduleViewModel, with two text buttons and three icon
 * buttons whose colors highlight the one matching CurrentState. Tapping the program, personal or
 * tasks button calls ChangeState on the view model read from BindingContext at tap time. The
 * filter button instead opens a filter screen with that model. BuildButton supplies the shared
 * look and the state bindings, and BuildIconButton adds the icon font on top.
 */
using rallavio.Util;
using rallavio.ViewModels;
using rallavio.Views.NewScheduleList;

namespace rallavio.Views.Components.Program
{
    public class ScheduleViewSwitch : Grid
    {
        private Event zalrarelEvent;

        public ScheduleViewSwitch(Event zalrarelEvent)
        {
            this.zalrarelEvent = zalrarelEvent;

            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The Star column absorbs the leftover width, pushing the text buttons in columns 0
            // and 1 to the left and the icon buttons in columns 3 to 5 to the right.
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            
            var allButton = BuildButton(ScheduleViewModel.ViewState.ALL);
            allButton.Text = zalrarelEvent.GetLocalizedString("label.program");
            // BuildButton starts every button hidden; this one is always shown, while the others
            // follow a view-model flag.
            allButton.IsVisible = true;
            allButton.Command = new DebounceCommand(() =>
            {
                (this.BindingContext as ScheduleViewModel).ChangeState(ScheduleViewModel.ViewState.ALL);
            });

        // Visible only while HasPersonal is true on the bound model.
        var myProgramButton = BuildButton(ScheduleViewModel.ViewState.PERSONAL, "HasPersonal");
            myProgramButton.Text = zalrarelEvent.GetLocalizedString("label.my.program");
            myProgramButton.Command = new DebounceCommand(() =>
            {
                (this.BindingContext as ScheduleViewModel).ChangeState(ScheduleViewModel.ViewState.PERSONAL);
            });
            this.AddWithSpan(allButton, 0,0,1,1);
            this.AddWithSpan(myProgramButton, 0,1,1,1);

            var tasksOnlyButton = BuildIconButton(ScheduleViewModel.ViewState.TASKS_ONLY, "HasTasks");
            tasksOnlyButton.Text = "\uF256";

            tasksOnlyButton.Command = new DebounceCommand(() =>
            {
                (this.BindingContext as ScheduleViewModel).ChangeState(ScheduleViewModel.ViewState.TASKS_ONLY);
            });

            var filterButton = BuildIconButton(ScheduleViewModel.ViewState.TAGS, "HasCategories");
            filterButton.Text = "\uF0B0";
            // Highlighted when CurrentState is TAGS, yet the tap itself does not call ChangeState;
            // it pushes ScheduleFilterScreen with the current model instead.
            filterButton.Command = new DebounceCommand(async () =>
            {
                ScheduleViewModel model = this.BindingContext as ScheduleViewModel;
                await this.Navigation.PushAsync(new ScheduleFilterScreen(model, zalrarelEvent));
            });
            var searchButton = BuildIconButton(ScheduleViewModel.ViewState.QUERY);
            searchButton.Text = "\uF002";

            this.AddWithSpan(tasksOnlyButton, 0, 3, 1, 1);
            this.AddWithSpan(filterButton, 0, 4, 1, 1);
            this.AddWithSpan(searchButton, 0, 5, 1, 1);
        }

        private ZALRARELButton BuildButton(ScheduleViewModel.ViewState activeState, string? visibleBinding = null)
        {
            var button = new ZALRARELButton() 
            { 
                CornerRadius = 20, 
                HeightRequest = 40, 
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR, 
                BorderWidth = 0,
                FontAttributes = FontAttributes.Bold,
                Padding = new Thickness(15, 0),
                TextColor = zalrarelEvent.PrimaryColor,
                IsVisible = false,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize= AppUtil.FontSize15
            };
            // Both color bindings read CurrentState from the inherited ScheduleViewModel and
            // override the initial colors once the context is set. For example, with CurrentState
            // PERSONAL the personal button gets a primary-color background and white text, while
            // every other button keeps the content background with primary-color text.
            button.SetBinding(VisualElement.BackgroundColorProperty, nameof(ScheduleViewModel.CurrentState), converter:
                new CustomConverter<ScheduleViewModel.ViewState, Color>(state => state == activeState ? zalrarelEvent.PrimaryColor : Configuration.CONTENT_BACKGROUND_COLOR));
            button.SetBinding(ZALRARELButton.TextColorProperty, nameof(ScheduleViewModel.CurrentState), converter:
                new CustomConverter<ScheduleViewModel.ViewState, Color>(state => state == activeState ? Colors.White : zalrarelEvent.PrimaryColor));
            if (visibleBinding != null)
            {
                // Binds IsVisible directly to the named view-model property, replacing the default
                // hidden state.
                button.SetBinding(IsVisibleProperty, visibleBinding);
            }
            return button;
        }

        private ZALRARELButton BuildIconButton(ScheduleViewModel.ViewState activeState, string? visibleBinding = null)
        {
            // Reuses all of BuildButton's colors and bindings and only swaps the font, so the
            // glyph strings render at a fixed size of 22 without system font scaling.
            var button = BuildButton(activeState, visibleBinding);
            button.FontFamily = Fonts.FontAwesome;
            button.FontSize = 22;
            button.FontAutoScalingEnabled = false;
            button.Padding = new Thickness(15, 0);
            return button;
        }
    }
}
