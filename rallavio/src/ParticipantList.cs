/*
 * Shows an event's participants as a grouped, swipeable list with a header of filter hints, filter
 * tags and an empty-state message. The constructor stores the event and then builds every
 * template, because the templates read the event's colour and localized strings. Callers push data
 * through updateEventParticipants, which sorts and groups it into a new collection that replaces
 * ItemsSource. The header's bindings and the filter taps expect the list's binding context to be a
 * ParticipantsViewModel. A swipe on a row toggles that participant's favorite flag through the
 * service and then raises FavoriteChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using rallavio.Converters;
using rallavio.Util;
using rallavio.Views;
using rallavio.ViewModels;

namespace rallavio
{
    public class ParticipantList : ListView
    {
        private Image profilePic;
        private StackLayout eventLayout;
        /// <summary>
        /// Protected so subclasses can read the event for localized strings; it must be set before
        /// the templates are built.
        /// </summary>
        protected Event zalrarelEvent;
        /// <summary>
        /// Raised after every toggle attempt on a non-null participant, whether the service call
        /// succeeded or not.
        /// </summary>
        public event EventHandler<EventParticipantArgs> FavoriteChanged;

        /// <summary>
        /// Only the owner can read this, since the getter is private; ScrollToTop does nothing
        /// until it is set.
        /// </summary>
        public Action ScrollToTopAction { private get; set; }

        public void ScrollToTop()
        {
            ScrollToTopAction?.Invoke();
        }

        /// <summary>
        /// The event is stored before the init call because the init reads its settings and
        /// localized strings.
        /// </summary>
        public ParticipantList(Event _event)
        {
            zalrarelEvent = _event;
            _initEventParticipantListView();
        }

        /// <summary>
        /// Builds a fresh ObservableCollection on each call instead of editing the current one, so
        /// the whole list is rebound. Sorting happens before grouping, and GroupBy keeps keys in
        /// order of first appearance, so the groups come out in sort order.
        /// </summary>
        public void updateEventParticipants(IEnumerable<EventParticipant> userList, bool statusSort = false)
        {
            IEnumerable<Grouping<string, EventParticipant>> users;
            if (statusSort)
            {
                // Status keys are title-cased for the headers, and a null status gets an empty
                // header. For example, "attending" becomes "Attending".
                TextInfo ti = CultureInfo.CurrentCulture.TextInfo;
                users = userList.OrderBy(u => u.StatusSort)
                    .GroupBy(u => u.Status)
                    .Select(uGroup => new Grouping<string, EventParticipant>(ti.ToTitleCase(uGroup.Key ?? ""), uGroup));
            }
            else
            {
                // Groups by NameSort while ordering by SortString, so group order follows the
                // first SortString that falls under each NameSort key.
                users = userList.OrderBy(u => u.SortString)
                    .GroupBy(u => u.NameSort)
                    .Select(uGroup => new Grouping<string, EventParticipant>(uGroup.Key, uGroup)
                    );
            }

            var grouplist = new ObservableCollection<Grouping<string, EventParticipant>>(users);

            ItemsSource = grouplist;
        }

        /// <summary>
        /// Public and called from the constructor, so calling it again rebuilds every template over
        /// the existing settings.
        /// </summary>
        public void _initEventParticipantListView()
        {
            Color primaryColor = ViewUtil.parseColor(this.zalrarelEvent.settings.primary_color);


            // The group header cells bind to each Grouping's Key, which holds the status or name
            // text built in updateEventParticipants.
            IsGroupingEnabled = true;
            GroupDisplayBinding = new Binding("Key");
            GroupHeaderTemplate = new DataTemplate(typeof(ParticipantHeaderCell));
            HasUnevenRows = true;
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
            SeparatorColor = Colors.Transparent;

            HorizontalOptions = LayoutOptions.FillAndExpand;


            // Each row is a SwipeView around a ParticipantStackLayout with one right-side swipe
            // item that toggles the favorite flag.
            ItemTemplate = new DataTemplate(() =>
            {
                var rootLayout = new SwipeView();
                var cLayout = new ParticipantStackLayout(primaryColor, false);

                rootLayout.Content = cLayout;


                SwipeItem swipeItem = new SwipeItem();
                swipeItem.BackgroundColor = Colors.LightGray;
                // The swipe icon follows the row's Is_favorite value through the converter, so it
                // changes only if that property raises change notifications.
                swipeItem.SetBinding(SwipeItem.IconImageSourceProperty, "Is_favorite", converter: new BoolToValueConverter<string>("favorite.png", "favorite_active.png"));
                swipeItem.Command = new DebounceCommand(() =>
                {
                    // The swipe item takes the row's participant as its binding context; the type
                    // check skips rows whose context is not an EventParticipant.
                    if (swipeItem.BindingContext is EventParticipant ep)
                    {
                        SetFavoriteParticipant(ep);
                    }
                });
                rootLayout.RightItems.Add(swipeItem);


                var result = new ViewCell { View = rootLayout };

                return result;
            });
            // Builds the header that sits above the list: a grid of filter hints and controls,
            // followed by the empty-state label.
            HeaderTemplate = new DataTemplate(() =>
            {
                StackLayout header = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.Start,
                    Spacing = 0,
                };

                var recommendationLabel = new Label()
                {
                    FontSize = AppUtil.FontSizeName,
                    TextColor = AppUtil.COLOR_EXTRA_TEXT,
                    Margin = new Thickness(0, 10, 0, 0),
                    Text = zalrarelEvent.GetLocalizedString("hint.tab.recommended_info")
                };
                // The recommendation hint shows only while the view model is in the RECOMMENDED
                // state.
                recommendationLabel.SetBinding(IsVisibleProperty, "CurrentState", converter: new TypeValueConverter<ParticipantsViewModel.ViewState, bool>(obj => obj == ParticipantsViewModel.ViewState.RECOMMENDED));

                var messageFrame = new Frame()
                {
                    CornerRadius = 5,
                    HasShadow = false,
                    IsClippedToBounds = true,
                    BorderColor = Color.FromArgb("ffccaa"),
                    BackgroundColor = Color.FromArgb("ffccaa"),
                    Padding = new Thickness(10, 5, 20, 5),
                    Margin = new Thickness(0, 10, 0, 0),
                    MinimumHeightRequest = 40,
                    Content = new Label()
                    {
                        FontSize = AppUtil.FontSizeDefault,
                        TextColor = Color.FromArgb("b05b06"),
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        Text = this.zalrarelEvent.GetLocalizedString("hint.tab.suggest_filter"),
                    },
                };

                // True only for the ALL and ACTIVE states; it is reused by both multi-bindings
                // below.
                var triggerFilter = new TypeValueConverter<ParticipantsViewModel.ViewState, bool>(obj => obj == ParticipantsViewModel.ViewState.ALL || obj == ParticipantsViewModel.ViewState.ACTIVE);

                var triggerHasFilter = new MultiBinding()
                {
                    Bindings = new System.Collections.ObjectModel.Collection<BindingBase>()
                    {
                        new Binding("HasFilter"),
                        new Binding("CurrentState", converter: triggerFilter)
                    },
                    Converter = new AllTrueValueConverter()
                };

                var triggerNoFilter = new MultiBinding()
                {
                    Bindings = new System.Collections.ObjectModel.Collection<BindingBase>()
                    {
                        new Binding("HasFilter"),
                        new Binding("CurrentState", converter: triggerFilter)
                    },
                    Converter = new AllTrueValueConverter()
                };

                // The suggestion frame shows when the view model reports HasFilter and the state
                // is ALL or ACTIVE.
                messageFrame.SetBinding(IsVisibleProperty, triggerHasFilter);

                // Add filter warning and cancel button
                var wrapper = new Grid()
                {
                    Padding = new Thickness(AppUtil.SPACE_UNIT, 0, AppUtil.SPACE_UNIT, AppUtil.SPACE_UNIT),
                    ColumnSpacing = 0,
                    BackgroundColor = Colors.White,
                    ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                    RowDefinitions = {
                    new RowDefinition { Height = GridLength.Auto }
                },
                };

                // The recommendation label, the message frame and the filter tags all share cell
                // (0,0). Their state conditions are RECOMMENDED, ALL or ACTIVE, and FILTER, so by
                // state at most one of them is visible at a time.
                wrapper.Add(recommendationLabel, 0, 0);
                wrapper.SetColumnSpan(recommendationLabel, 2);

                wrapper.Add(messageFrame, 0, 0);
                wrapper.SetColumnSpan(messageFrame, 2);
                var filterButtonWrapper = new ContentView()
                {
                    Padding = new Thickness(3),
                    Content = new Label()
                    {
                        FontFamily = Fonts.FontAwesome,
                        FontAutoScalingEnabled = false,
                        FontSize = 20,
                        HeightRequest = 30,
                        WidthRequest = 30,
                        TextColor = Color.FromArgb("b05b06"),
                        Rotation = 110,
                        Text = "\uF112",
                        TranslationY = -2,
                        TranslationX = -8
                    }
                };
                // Bound to the same two conditions as the message frame, so the icon and the frame
                // appear together in column 1.
                filterButtonWrapper.SetBinding(VisualElement.IsVisibleProperty, triggerNoFilter);

                wrapper.Add(filterButtonWrapper, 1, 0);

                var noResultLabel = new Label()
                {
                    FontSize = AppUtil.FontSize15,
                    LineHeight = 1.5,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = 35,
                    TextColor = primaryColor
                };
                // The message shows only when there are no visible results, no request is busy and
                // the requester has no information to show, so it stays hidden while loading.
                noResultLabel.SetBinding(IsVisibleProperty, new MultiBinding()
                {
                    Bindings = new System.Collections.ObjectModel.Collection<BindingBase>()
                    {
                        new Binding("HasVisibleResults", converter: new InverterConverter()),
                        new Binding("DataRequester.IsBusy", converter: new InverterConverter()),
                        new Binding("DataRequester.HasInformation", converter: new InverterConverter())
                    },
                    Converter = new AllTrueValueConverter()
                });

                // Picks the localization key from the state. UNINITIALIZED yields an empty text,
                // and any state not listed, such as ALL, falls back to the general "no
                // participants" key. For example, SEARCH gives
                // "label.no-participants-matching-your-query".
                noResultLabel.SetBinding(Label.TextProperty, "CurrentState", converter: new TypeValueConverter<ParticipantsViewModel.ViewState, string>(val =>
                {
                    if (val == ParticipantsViewModel.ViewState.UNINITIALIZED)
                    {
                        return "";
                    }

                    string noResultString = "label.no-participants-listed-at-the-moment";

                    if (val == ParticipantsViewModel.ViewState.FAVORITES)
                    {
                        noResultString = "start.view_favorites.disabled";
                    }
                    else if (val == ParticipantsViewModel.ViewState.FILTER)
                    {
                        noResultString = "label.no-participants-matching-your-filter";
                    }
                    else if (val == ParticipantsViewModel.ViewState.SEARCH)
                    {
                        noResultString = "label.no-participants-matching-your-query";
                    }
                    else if (val == ParticipantsViewModel.ViewState.MY_CONTACTS)
                    {
                        noResultString = "start.view_my_connections.disabled";
                    }

                    return zalrarelEvent.GetLocalizedString(noResultString);
                }));

                var filterTags = new FlexLayout
                {
                    Direction = FlexDirection.Row,
                    Wrap = FlexWrap.Wrap,
                    Margin = new Thickness(0, 10, 0, 0)
                };
                // The tags row shows only in the FILTER state; the clear icon in column 1 uses the
                // same condition.
                filterTags.SetBinding(IsVisibleProperty, "CurrentState", converter: new TypeValueConverter<ParticipantsViewModel.ViewState, bool>(obj => obj == ParticipantsViewModel.ViewState.FILTER));

                var filterTap = new TapGestureRecognizer()
                {
                    Command = new DebounceCommand(async () =>
                   {
                       // Navigation goes through the list itself, and the filter screen gets the
                       // same view model so it can change that model's filter.
                       if (BindingContext is ParticipantsViewModel pvm)
                       {
                           await Navigation.PushAsync(new ParticipantsFilterScreen(pvm, zalrarelEvent));
                       }
                   })
                };
                filterTags.GestureRecognizers.Add(filterTap);

                // Each tag is a label bound to the name and color of one entry in
                // SelectedFilterOptions.
                var tagTemplate = new DataTemplate(() =>
                {
                    var tag = new Label
                    {
                        FontSize = AppUtil.FontSize14,
                        Padding = new Thickness(4, 1),
                        Margin = new Thickness(0, 0, 3, 3),
                        TextColor = Colors.White,
                        BackgroundColor = Colors.DarkGray,
                        HeightRequest = 21,
                        VerticalOptions = LayoutOptions.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                    };

                    tag.SetBinding(Label.TextProperty, "name");
                    tag.SetBinding(VisualElement.BackgroundColorProperty, "color");

                    return tag;
                });

                BindableLayout.SetItemTemplate(filterTags, tagTemplate);

                wrapper.Add(filterTags, 0, 0);
                // The span of 1 leaves column 1 free for the clear icon.
                wrapper.SetColumnSpan(filterTags, 1);

                var filterClear = new Image()
                {
                    HeightRequest = 20,
                    WidthRequest = 20,
                    Source = ImageSource.FromFile("clear_icon.png"),
                    IsVisible = true,
                    VerticalOptions = LayoutOptions.Center,
                };
                filterClear.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new DebounceCommand(() =>
                    {
                        if (BindingContext is ParticipantsViewModel pvm)
                        {
                            // The clear icon resets the view model, which ends the FILTER state,
                            // so the tags and the icon hide through their bindings.
                            pvm.Reset();
                        }
                    })
                });
                filterClear.SetBinding(IsVisibleProperty, "CurrentState", converter: new TypeValueConverter<ParticipantsViewModel.ViewState, bool>(obj => obj == ParticipantsViewModel.ViewState.FILTER));

                wrapper.Add(filterClear, 1, 0);

                // Add bindings
                wrapper.BindingContextChanged += new EventHandler(delegate (Object o, EventArgs a)
                {
                    // The template's binding context can arrive after the header is built, so the
                    // tag source is set again each time the context changes.
                    if (wrapper.BindingContext is ParticipantsViewModel mod)
                    {
                        BindableLayout.SetItemsSource(filterTags, mod.SelectedFilterOptions);
                    }
                });

                // Covers the case where the context is already present when the template runs.
                if (wrapper.BindingContext is ParticipantsViewModel currentModel)
                {
                    BindableLayout.SetItemsSource(filterTags, currentModel.SelectedFilterOptions);
                }

                header.Children.Add(wrapper);
                header.Children.Add(noResultLabel);

                return header;
            });
        }

        /// <summary>
        /// Chooses the call from the participant's current Is_favorite: a favorite is removed,
        /// otherwise it is added. Exceptions raised by these calls do not stop FavoriteChanged from
        /// being raised afterwards.
        /// </summary>
        protected void SetFavoriteParticipant(EventParticipant ep)
        {
            if (ep is null)
            {
                return;
            }

            EvnezaService naService = AppSessionUtil.getEvnezaService();

            // A WebException is swallowed with no log; any other exception goes to the error
            // tracker.
            try
            {
                if (ep.Is_favorite)
                {
                    naService.DeleteFavoriteEventParticipantAsync(ep);
                }
                else
                {
                    naService.FavoriteEventParticipantAsync(ep);
                }

            }
            catch (WebException)
            {
            }
            catch (Exception ex)
            {
                // GetType() gives the runtime type, so a subclass such as
                // QuestionCategoryParticipantListView is logged under its own name.
                var customData = new Dictionary<string, string>
        {
            { "where", GetType().Name }
        };

                App.ErrorTracker.LogException(ex, true, customData);
            }

            FavoriteChanged?.Invoke(this, new EventParticipantArgs
            {
                Participant = ep
            });
        }
    }
}
