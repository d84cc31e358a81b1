/*
 * Shows the details of one program session and lets the attendee select, deselect, rate and
 * favourite it. The constructor builds only a fixed frame: a navigation bar, a hidden "session
 * selected" banner, a scroll view holding a spinner, and an empty bottom area. AfterPush then
 * reloads the session, makes it the page's BindingContext and builds the real content top to
 * bottom before swapping it into the scroll view. Controls bind to the session's is_selected,
 * is_full and is_favorite flags, so they follow changes that UpdateSelectStatus writes back to the
 * session, the local store and the shared schedule list. The fields AfterPush writes into (scroll
 * view, banner, bottom area) are created by the constructor, so the constructor must run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;

using rallavio.Views;
using rallavio.Views.NewScheduleList;
using rallavio.Models;
using System.Runtime.ExceptionServices;
using System.Net;
using rallavio.Extensions;
using rallavio.Util;
using Plugin.StoreReview;
using rallavio.data.model;
using rallavio.data.service;
using System.ComponentModel;
using Microsoft.Maui.Storage;
using rallavio.Converters;
using FFImageLoading.Maui;
using Microsoft.Maui.Platform;

namespace rallavio
{
    /// <summary>
    /// Page for a single schedule entry, built in two phases: the constructor only lays out the
    /// frame, and the AfterPush override fills it. The select banner, the full tag, the favourite
    /// ribbon and the choose and cancel controls all bind to whatever EventSchedule is the current
    /// BindingContext. Replacing that object therefore retargets all of them at once.
    /// </summary>
    public class ProgramItemDetailScreen : ZALRARELContentPage
    {
        /// <summary>
        /// bottomArea sits below the scroll view; AfterPush appends the live-voting bar and the
        /// waiting-room and content buttons to it. sessionSelectedBanner is created hidden and
        /// later bound to is_selected, and the select and cancel taps also set its visibility
        /// directly.
        /// </summary>
        private StackLayout navigationLayout, bottomArea, sessionSelectedBanner, participantLayoutArea;
        /// <summary>
        /// Header grid built in AfterPush: start and stop times, title with location, the full tag
        /// with the favourite ribbon on top, and an optional second row with device-local times.
        /// </summary>
        private Grid titleLayout;
        /// <summary>
        /// Holds the spinner until AfterPush assigns the finished content; if AfterPush fails
        /// first, the spinner stays.
        /// </summary>
        ScrollView verticalScrollView;
        /// <summary>
        /// Page-level spinner used twice: first as the scroll view's placeholder content, then
        /// shown and hidden around the live-voting fetch.
        /// </summary>
        ActivityIndicator indicator;
        Event zalrarelEvent;
        /// <summary>
        /// Full schedule result passed in by the caller. It is used to resolve implied session ids,
        /// to look up category option colours, and it is updated in place when the server reports
        /// selection changes.
        /// </summary>
        EventScheduleResult all;
        /// <summary>
        /// Session shown by the page. For the attendee's own view AfterPush swaps it for a freshly
        /// loaded copy, so code that runs after AfterPush sees that copy, not the constructor
        /// argument.
        /// </summary>
        EventSchedule programItem;
        Color primaryColor;        
        public static bool istouched;        
        /// <summary>
        /// Optional entry of a block list. When set, favourite changes are copied onto it and
        /// select or deselect results are forwarded to its BlockModel commands.
        /// </summary>
        BlockItem blockItem;
        /// <summary>
        /// Participant the page acts for; null means the attendee's own view. It decides whether
        /// the session is reloaded and whether selection controls are allowed.
        /// </summary>
        readonly EventParticipant onBehalf;
        /// <summary>
        /// Computed once in the constructor. The visibility and width converters built in AfterPush
        /// read this field when they run, so it is what switches the choose and cancel controls on
        /// or off.
        /// </summary>
        bool workshop_selection;

        /// <summary>
        /// Created only for joined events with a selectable session; it stays null otherwise.
        /// </summary>
        StackLayout cancelSessionContainer;

        /// <summary>
        /// Builds only what needs no data: colours, the optional map button, the navigation bar and
        /// the page frame. The schedule becomes the BindingContext at once, so bindings show the
        /// passed-in values until AfterPush rebinds to the reloaded copy.
        /// </summary>
        public ProgramItemDetailScreen(Event currentEvent, EventSchedule schedule, EventScheduleResult all, BlockItem blockItem = null, EventParticipant onBehalf = null)
        {
            this.blockItem = blockItem;
            this.all = all;
            this.zalrarelEvent = currentEvent;
            this.onBehalf = onBehalf;
            // Select and deselect controls apply only to the attendee's own view, never when
            // acting on behalf of another participant.
            workshop_selection = zalrarelEvent.settings.workshop_selection && onBehalf == null;
            programItem = schedule;
            this.BindingContext = schedule;
            programItem.UpdateButtonStatus();
            // Parsed once and reused for the map button background, the navigation bar, the
            // invitation buttons and the rating header.
            primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);

            ContentView mapIconContainer = null;
            // The map button exists only when has_map is true; otherwise mapIconContainer stays
            // null and the navigation bar is built without it.
            if (currentEvent.has_map == true)
            {
                ColorizedImage mapIcon = new ColorizedImage
                {
                    HeightRequest = EventTab.MainNavigationBarImageSize,
                    Aspect = Aspect.AspectFit,
                    Margin = new Thickness(10),
                    Color = Colors.White,
                    VerticalOptions = LayoutOptions.Center
                };
                mapIcon.Source = "Plattegrond_icon.png";
                mapIcon.StyleId = ButtonUtil.MAP_ICON;
                TapGestureRecognizer tapRecognizer = new TapGestureRecognizer();
                // Opens the event map screen on tap, pushed on this page's own navigation stack.
                tapRecognizer.Command = new DebounceCommand(async () =>
                {
                    await Navigation.PushAsync(new EventMapScreen(zalrarelEvent, false, null, false));
                });
                mapIcon.GestureRecognizers.Add(tapRecognizer);

                mapIconContainer = new ContentView
                {
                    BackgroundColor = primaryColor.WithLuminosity(Math.Max(0, primaryColor.GetLuminosity() - 0.1f)),
                    HeightRequest = EventTab.MainNavigationBarSize,
                    WidthRequest = EventTab.MainNavigationBarSize,
                    Content = mapIcon
                };
            }

            // The platform bar is hidden because NavigationUtil supplies the bar shown at the top
            // of the page.
            NavigationPage.SetHasNavigationBar(this, false);

            // Custom navigation bar titled with the localized "label.schedule" text. The map
            // container is passed in and is null when the event has no map.
            navigationLayout = new NavigationUtil().Navigate(true, primaryColor, zalrarelEvent.GetLocalizedString("label.schedule"), mapIconContainer, null, null, null);

            verticalScrollView = new ScrollView();
            verticalScrollView.VerticalOptions = LayoutOptions.FillAndExpand;
            verticalScrollView.Orientation = ScrollOrientation.Vertical;
            verticalScrollView.HorizontalOptions = LayoutOptions.FillAndExpand;

            indicator = new ActivityIndicator();
            indicator.HorizontalOptions = LayoutOptions.Center;
            indicator.VerticalOptions = LayoutOptions.Center;
            // The spinner is wrapped in a ContentView so the whole content can later be replaced
            // by one assignment in AfterPush.
            verticalScrollView.Content = new ContentView() { Content = indicator };

            // Built hidden; whether it shows is decided later by a binding or by the select and
            // cancel taps.
            sessionSelectedBanner = SessionSelectedLayout();

            // Anchored at the end so that the buttons AfterPush adds stay below the scrolling
            // content.
            bottomArea = new StackLayout { VerticalOptions = LayoutOptions.End, Spacing = 5, Padding = new Thickness(0, 1, 0, 4) };

            // Top to bottom: navigation bar, selected banner, scrolling content, bottom buttons.
            // The top padding keeps the frame clear of the area reserved by
            // AppUtil.TopPaddingMainContent.
            this.Content = new ParentStackLayout
            {
                Spacing = 5,
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Children =
                {
                    navigationLayout,
                    sessionSelectedBanner,
                    verticalScrollView,
                    bottomArea
                }

            };
        }

        /// <summary>
        /// Subscribed in AfterPush to the session's PropertyChanged. The sender is that session, so
        /// its current is_favorite value is copied onto the block item.
        /// </summary>
        private void Schedule_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the favorite flag is mirrored, and only when a block item was provided.
            if(e.PropertyName == "is_favorite" && blockItem != null)
            {
                blockItem.IsFavorite = (sender as EventSchedule).is_favorite;
            }
        }

        /// <summary>
        /// This overload takes the block item positionally and assigns it after chaining. The
        /// chained call passes null, so AfterPush still sees it, because that runs after
        /// construction.
        /// </summary>
        public ProgramItemDetailScreen(Event currentEvent, EventSchedule schedule, BlockItem blockItem, EventScheduleResult all)
            : this(currentEvent, schedule, all, null, null)
        {
            this.blockItem = blockItem;            
        }

        /// <summary>
        /// Builds the one-line banner with a tick icon and the localized "session selected" text.
        /// It has a fixed height of 34 and starts hidden; only a binding or a tap handler in
        /// AfterPush can show it.
        /// </summary>
        StackLayout SessionSelectedLayout()
        {
            // The tick icon and the message text both use the event's secondary colour.
            ColorizedImage imageIcon = new ColorizedImage { Source = "ic_tick.png", WidthRequest = 19, HeightRequest = 19, Color = zalrarelEvent.SecondaryColor };

            Label selectionMessage = new Label
            {
                Text = zalrarelEvent.GetLocalizedString("label.session_selected"),
                TextColor = zalrarelEvent.SecondaryColor,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            StackLayout selectionMessageContainer = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(14, 0, 0, 0),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children = { imageIcon, selectionMessage }
            };

            StackLayout layout = new StackLayout
            {
                Spacing = 5,
                VerticalOptions = LayoutOptions.Start,
                IsVisible = false,
                HeightRequest = 34,
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                Children = { selectionMessageContainer }                
            };

            return layout;
        }

        /// <summary>
        /// Builds one tappable row per speaker, in the order of programItem.speakers; an empty list
        /// returns an empty StackLayout. Each row is a three-column grid: round photo, stacked
        /// text, and an optional trailing icon.
        /// </summary>
        protected View CreateSpeakerLayout()
        {
            StackLayout layout = new StackLayout { Padding = new Thickness(0), Spacing = 1 };
            foreach (var speaker in this.programItem.speakers)
            {
                // Photos are cached for 30 days and downsampled to 50 by 50, with one retry after
                // 5 seconds; a failed load shows the no-speaker image.
                CachedImage speaker_image = new CachedImage
                {
                    CacheDuration = TimeSpan.FromDays(30),
                    RetryCount = 1,
                    RetryDelay = 5000,
                    DownsampleToViewSize = true,
                    LoadingPlaceholder = "placeholder.png",
                    ErrorPlaceholder = "no_speaker.png",
                    HeightRequest = 50,
                    WidthRequest = 50,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 4, 0, 0),
                    Aspect = Aspect.AspectFit,
                    Transformations = { new FFImageLoading.Transformations.CircleTransformation() }
                };

                // A missing or empty photo URL uses the local placeholder directly, so no download
                // is attempted.
                if (string.IsNullOrEmpty(speaker.photo_url))
                {
                    speaker_image.Source = "no_speaker.png";
                }
                else
                {
                    speaker_image.Source = speaker.photo_url;
                }

                // Position, company, extra and role are joined with newlines, skipping empty
                // parts, so no blank lines or leading separator appear.
                string further_info = speaker.position ?? "";
                // Example: with no position, company "A" and role "B", the text becomes "A\nB";
                // with no parts at all it stays empty.
                if (!string.IsNullOrEmpty(speaker.company))
                    further_info += (!string.IsNullOrEmpty(further_info) ? "\n" : "") + speaker.company;
                if (!string.IsNullOrEmpty(speaker.speaker_extra))
                    further_info += (!string.IsNullOrEmpty(further_info) ? "\n" : "") + speaker.speaker_extra;
                if (!string.IsNullOrEmpty(speaker.role))
                    further_info += (!string.IsNullOrEmpty(further_info) ? "\n" : "") + speaker.role;

                // The row tap follows the same rules as the trailing icon chosen below: sponsor,
                // speaker page, or nothing.
                TapGestureRecognizer tapRecognizer = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        // A linked sponsor takes precedence over the speaker page; speakers with
                        // id 0 or less get no navigation.
                        if(speaker.linked_sponsor_id != null)
                        {
                            await AppUtil.OpenPromotionalItem(speaker.linked_sponsor_id.Value, zalrarelEvent);
                        }
                        else if(speaker.id > 0)
                        {
                            await AppUtil.OpenSpeaker(zalrarelEvent, speaker, programItem);    
                        }
                        
                    }),
                    NumberOfTapsRequired = 1
                };

                // Columns are 60 units for the photo, star width for the text and auto width for
                // the icon; the three rows are auto height so that empty rows take no space.
                Grid grid = new Grid
                {
                    Padding = new Thickness(8,6,8,6),
                    BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition { Width = new GridLength(60, GridUnitType.Absolute) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                    },
                    RowDefinitions = new RowDefinitionCollection
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                    }
                    
                };

                grid.Add(speaker_image, 0, 0);
                // The photo spans all three rows so the text lines stack beside it.
                Grid.SetRowSpan(speaker_image, 3);

                    // Tracks the next free text row. Example: with a title the name goes to row 1
                    // and the info to row 2; without one, the name goes to row 0, the info to row
                    // 1, and row 2 stays empty.
                    int currentRow = 0;                
                if (!string.IsNullOrWhiteSpace(speaker.title))
                {
                    Label titleLabel = new Label
                    {
                        Text = speaker.title,
                        FontSize = AppUtil.FontSizeName,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = zalrarelEvent.PrimaryColor.Dark(0.2)
                    };

                    // The optional title uses the darkened primary colour so it stands apart from
                    // the name below.
                    grid.Add(titleLabel, 1, currentRow);
                    currentRow +=1;
                }

                Label nameLabel = new Label
                {
                    Text = speaker.name,
                    FontSize = AppUtil.FontSizeName,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = AppUtil.COLOR_TEXT
                };

                grid.Add(nameLabel, 1, currentRow);

                currentRow += 1;

                Label infoLabel = new Label
                {
                    Text = further_info,
                    FontSize = AppUtil.FontSizeDefault,
                    TextColor = AppUtil.COLOR_EXTRA_TEXT
                };

                grid.Add(infoLabel, 1, currentRow);

                // The trailing icon mirrors the row tap: a glyph chosen by linked_sponsor_relation
                // when a sponsor is linked, the next arrow when the speaker id is positive, and no
                // icon otherwise.
                View appointmentImage = null;
                if(speaker.linked_sponsor_id != null)
                {
                    appointmentImage = new Label
                    {
                        Text = speaker.linked_sponsor_relation == "abstract" ? "\uF0F6" : "\uF1AD",
                        FontSize = 2*AppUtil.HEADER_FONT_SIZE,
                        FontFamily = rallavio.Views.Fonts.FontAwesome,
                        FontAutoScalingEnabled = false,
                        TextColor = AppUtil.COLOR_TEXT,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Start,
                        Margin = new Thickness(0, 3, 1, 0)
                    };
                }
                else if(speaker.id > 0){
                    appointmentImage = new Microsoft.Maui.Controls.Image
                    {
                        Source = "next.png",
                        HeightRequest = AppUtil.RightImageHeight,
                        WidthRequest = AppUtil.arrowImageWidth,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                    };
                }
                        
                

                // The icon spans all three rows and sits in the auto-width column.
                if(appointmentImage != null) { grid.Add(appointmentImage,2, 0); Grid.SetRowSpan(appointmentImage, 3);  }

                var button_image_clicked = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        // The photo tap opens the speaker even when the row tap opens the sponsor
                        // instead.
                        if(speaker.id > 0) 
                        {
                            await AppUtil.OpenSpeaker(zalrarelEvent, speaker, programItem);                        
                            
                        }

                    }),
                    NumberOfTapsRequired = 1
                };

                // The photo gets its own recognizer in addition to the one added to the whole row
                // grid.
                speaker_image.GestureRecognizers.Add(button_image_clicked);

                grid.GestureRecognizers.Add(tapRecognizer);
                layout.Children.Add(grid);
            }

            return layout;
        }

        /// <summary>
        /// Builds one row per assignee with the same grid shape as the speaker rows, but without a
        /// title row. Every row and every photo opens the assignee's participant profile. Each
        /// assignee must have a non-null participant, since its image URL is read directly.
        /// </summary>
        protected View CreateAssigneeLayout()
        {
            StackLayout layout = new StackLayout { Padding = new Thickness(0), Spacing = 1 };
            foreach (var assignee in this.programItem.assignees)
            {
                CachedImage speaker_image = new CachedImage
                {
                    CacheDuration = TimeSpan.FromDays(30),
                    RetryCount = 1,
                    RetryDelay = 5000,
                    DownsampleToViewSize = true,
                    LoadingPlaceholder = "placeholder.png",
                    ErrorPlaceholder = "no_speaker.png",
                    HeightRequest = 50,
                    WidthRequest = 50,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 4, 0, 0),
                    Aspect = Aspect.AspectFit,
                    Transformations = { new FFImageLoading.Transformations.CircleTransformation() }
                };

                if (string.IsNullOrEmpty(assignee.participant.Image_url))
                {
                    speaker_image.Source = "no_speaker.png";
                }
                else
                {
                    speaker_image.Source = assignee.participant.Image_url;
                }

                // Example: an empty role with start "10:00" and end "11:00" gives "10:00\n11:00";
                // a role of "Host" alone gives "Host".
                string further_info = assignee.role ?? "";
                if (!string.IsNullOrEmpty(assignee.start_time))
                    further_info += (!string.IsNullOrEmpty(further_info) ? "\n" : "") + assignee.start_time;
                if (!string.IsNullOrEmpty(assignee.end_time))
                    further_info += (!string.IsNullOrEmpty(further_info) ? "\n" : "") + assignee.end_time;

                TapGestureRecognizer tapRecognizer = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        // Pushed through the app-level navigation rather than this page's own
                        // Navigation property.
                        await App.Navigation.PushAsync(new ProfileScreen(assignee.participant, zalrarelEvent, true));
                    }),
                    NumberOfTapsRequired = 1
                };

                Grid grid = new Grid
                {
                    Padding = new Thickness(8, 6, 8, 6),
                    BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition { Width = new GridLength(60, GridUnitType.Absolute) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                    },
                    RowDefinitions = new RowDefinitionCollection
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                    }

                };

                grid.Add(speaker_image, 0, 0);
                Grid.SetRowSpan(speaker_image, 3);

                // With no title row here, the name is always in row 0 and the info in row 1.
                int currentRow = 0;                
                Label nameLabel = new Label
                {
                    Text = assignee.display_name,
                    FontSize = AppUtil.FontSizeName,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = AppUtil.COLOR_TEXT
                };

                grid.Add(nameLabel, 1, currentRow);

                currentRow += 1;

                Label infoLabel = new Label
                {
                    Text = further_info,
                    FontSize = AppUtil.FontSizeDefault,
                    TextColor = AppUtil.COLOR_EXTRA_TEXT
                };

                grid.Add(infoLabel, 1, currentRow);

                View appointmentImage = null;
                
                // Every assignee row is tappable, so each one gets the next arrow.
                appointmentImage = new Microsoft.Maui.Controls.Image
                {
                    Source = "next.png",
                    HeightRequest = AppUtil.RightImageHeight,
                    WidthRequest = AppUtil.arrowImageWidth,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                };


                if (appointmentImage != null) { grid.Add(appointmentImage, 2, 0); Grid.SetRowSpan(appointmentImage, 3); }

                var button_image_clicked = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () =>
                    {
                        await App.Navigation.PushAsync(new ProfileScreen(assignee.participant, zalrarelEvent, true));
                    }),
                    NumberOfTapsRequired = 1
                };

                speaker_image.GestureRecognizers.Add(button_image_clicked);

                grid.GestureRecognizers.Add(tapRecognizer);
                layout.Children.Add(grid);
            }

            return layout;
        }

        public override Task<bool> AfterReappear()
        {
            // Update ButtonStatus op Return here
            var program = this.BindingContext as EventSchedule;
            // Button state is recalculated on return, because selection may have changed on pushed
            // screens.
            if(program != null) { program.UpdateButtonStatus(); }
            return base.AfterReappear();
        }

        /// <summary>
        /// Loads the session and builds all data-dependent content inside one try block. Sections
        /// are appended to backgroundLayout in display order, and the finished layout replaces the
        /// spinner only at the end. Any exception is logged, and the method still returns true,
        /// leaving whatever was shown before.
        /// </summary>
        public async override Task<bool> AfterPush()
        {
            try
            {
                if (onBehalf == null)
                {
                    // For the attendee's own view the session is reloaded by primary key, so the
                    // flags here come from the store and not from the object passed in. When
                    // acting on behalf of someone, the passed-in schedule is kept. An empty result
                    // would throw here and be logged by the outer catch.
                    var list = await EventScheduleService.Instance.GetSchedulesByPK(programItem.id);
                    // Only the first row returned for the id is used; it is wrapped in a new
                    // EventSchedule that replaces the field.
                    programItem = new EventSchedule(list[0]);
                }

                // Button state is recalculated on the object that is about to become the binding
                // context, so the bindings start from current values.
                programItem.UpdateButtonStatus();
                // Rebinding to the reloaded item makes every binding below (is_selected, is_full,
                // is_favorite) follow the fresh object.
                this.BindingContext = programItem;

                if (programItem == null)
                {
                    return true;
                }

                // update isFavorite status on change, but only if it's called via blockitem
                if(blockItem != null) { (this.BindingContext as BindableBase).PropertyChanged += Schedule_PropertyChanged; }

                // Captured here so the rating callback further down can use the same service
                // instance.
                EvnezaService service = AppSessionUtil.getEvnezaService();
                StackLayout backgroundLayout = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Spacing = 5,
                    BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR
                };

                // Fixed dark grey shared by the times, the divider between them and the location
                // row, regardless of the event's colours.
                Color normalTimeColor = Color.FromRgb(69, 68, 68);

                // Fill start en end for online time (and make it invisible if not applicable)
                string startTime = programItem.start_utc.ToLocalTime().ToString("HH:mm");
                // Example: end_utc of 08:00 on a device at UTC+2 formats as "10:00".
                string stopTime = programItem.end_utc.ToLocalTime().ToString("HH:mm");
                // Sits in the header's second row and stays hidden unless the timezone branch
                // below fills it.
                Label onlineTimeLabel = new Label()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.End,
                    FontSize = AppUtil.FontSizeSmall,
                    FontAttributes = FontAttributes.None,                    
                    TextColor = normalTimeColor,
                    IsVisible = false
                };

                // When the event shows venue time and the user's offset differs, the venue's local
                // times go in the header and the device-local times appear as a secondary line.
                // A session without an end time gets an empty stop time.
                if(!zalrarelEvent.show_in_user_timezone && !programItem.IsUserOnSameOffset())
                {
                    // Example: a session at 09:00 to 10:00 venue time, seen on a device six hours
                    // ahead, shows 09:00 and 10:00 in the header and "(label: 15:00 - 16:00)" in
                    // the second row. The label text is built before the variables are
                    // overwritten.
                    onlineTimeLabel.Text = $"({zalrarelEvent.GetLocalizedString("label.in-your-timezone")}: {startTime} - {stopTime})";
                    startTime = programItem.start.ToString("HH:mm");
                    stopTime = programItem.end?.ToString("HH:mm") ?? "";
                    onlineTimeLabel.IsVisible = true;
                }

                // Start label, a 1-unit-wide vertical line that stretches to fill the height, then
                // the stop label, forming the left time column.
                var timeLayout = new StackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    Children =
                    {
                        new Label
                        {
                            Text = startTime,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalOptions = LayoutOptions.Start,
                            FontSize = AppUtil.HEADER_FONT_SIZE,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = normalTimeColor
                        },
                        new ContentView()
                        {
                            BackgroundColor = normalTimeColor,
                            WidthRequest = 1,                           
                            MinimumHeightRequest = 7,                            
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.FillAndExpand,       
                        },
                        new Label
                        {
                            Text = stopTime,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.End,
                            FontSize = AppUtil.HEADER_FONT_SIZE,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = normalTimeColor
                        }
                    }
                };

                Grid tmplocationLayout = null;
                // The location row appears only when the location is not blank; otherwise
                // tmplocationLayout stays null and is skipped below.
                if (!string.IsNullOrWhiteSpace(programItem.location))
                {
                    // Set fixed Non changeable color
                    tmplocationLayout = new Grid
                    {
                        ColumnSpacing = 8,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition{ Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Star },
                        }
                    };

                    // Icon glyph in the auto-width column, drawn 4 units larger than the text with
                    // font auto scaling turned off.
                    tmplocationLayout.Add(new Label()
                    {
                        Text = "\uF041",                        
                        FontSize = AppUtil.HEADER_FONT_SIZE + 4,
                        FontFamily = rallavio.Views.Fonts.FontAwesome,
                        FontAutoScalingEnabled = false,
                        TextColor = normalTimeColor
                    }, 0, 0);

                    tmplocationLayout.Add(new Label()
                    {
                        Text = programItem.location,
                        FontSize = AppUtil.HEADER_FONT_SIZE,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = normalTimeColor
                    }, 1, 0);
                }


                // Title column: the session name, followed by the location row when there is one.
                var titleTextLayout = new StackLayout
                {
                    Padding = new Thickness(14, 0, 0, 0),
                    Spacing = 5,
                    VerticalOptions = LayoutOptions.Start,
                    Children =
                        {
                            new Label() {
                                Text = programItem.name,
                                FontSize = AppUtil.REDESIGN_HEADER_FONT_SIZE,
                                TextColor = zalrarelEvent.PrimaryColor.Dark(0.2),
                                FontAttributes = FontAttributes.Bold
                            }
                        }
                };

                if (tmplocationLayout != null)
                {
                    titleTextLayout.Children.Add(tmplocationLayout);
                }

                // Red "FULL" tag; its visibility is bound to is_full just below.
                ContentView tagLabel = new ContentView()
                {
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.End,
                    BackgroundColor = Color.FromRgb(180, 0, 0),
                    Padding = new Thickness(5),
                    Margin = new Thickness(5, 0, 5, 0),
                    MinimumWidthRequest = 78,
                    Content = new Label
                    {
                        Text = zalrarelEvent.GetLocalizedString("label.full").ToUpper(),
                        TextColor = Colors.White,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = AppUtil.FontSizeSmall

                    }

                };

                

                tagLabel.SetBinding(ContentView.IsVisibleProperty, "is_full");
                // Three columns (time, title, tag) and two rows. The second row holds only the
                // device-local time line, spanning all columns.
                titleLayout = new Grid
                {
                    VerticalOptions = LayoutOptions.Start,
                    Padding = new Thickness(10, 5, 10, 5),
                    ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Star },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                    RowDefinitions =
                        {
                            new RowDefinition{ Height = GridLength.Auto },
                            new RowDefinition{ Height = GridLength.Auto }
                        }

                };

                titleLayout.Add(timeLayout, 0, 0);
                titleLayout.Add(titleTextLayout, 1, 0);
                titleLayout.Add(tagLabel, 2, 0);
                titleLayout.Add(onlineTimeLabel, 0, 1);
                titleLayout.SetColumnSpan(onlineTimeLabel, 3);

                

                // The ribbon shares the tag's cell and is shifted 10 right and 5 up, so it
                // overlays the top-right corner; it shows while is_favorite is true.
                rallavio.Views.Components.Program.FavoriteRibbon favored = new rallavio.Views.Components.Program.FavoriteRibbon();
                favored.TranslationX = 10;
                favored.TranslationY = -5;
                favored.SetBinding(VisualElement.IsVisibleProperty, "is_favorite");
                titleLayout.Add(favored,2,0);

                backgroundLayout.Children.Add(titleLayout);

                // A null or empty implied list adds no "Includes" section.
                List<int> implied = programItem?.implied;
                if (implied != null)
                {
                    if (implied?.Count > 0)
                    {
                        StackLayout impliedSessionsLayout = new StackLayout
                        {
                            Spacing = 0,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children =
                                {
                                    new Label()
                                    {
                                        Text = zalrarelEvent.GetLocalizedString("Includes"),
                                        FontAttributes = FontAttributes.Bold,
                                        TextColor = zalrarelEvent.PrimaryColor.DarkLuminosity(),
                                        Margin = new Thickness(AppUtil.LEFT_MARGIN_1, 10, AppUtil.RIGHT_MARGIN_1, 10)
                                    }
                                    //implied sessions are added to this layout afterwards
                                }
                        };

                        // This might add a once session part to a multiplpe time session
                        List<EventSchedule> implied_sessions = new List<EventSchedule>();
                        // Example: implied ids 4 and 9 with only 4 present in all.Result yield one
                        // row.
                        for (int i = 0; i < implied.Count; i++)
                        {
                            // Implied ids that are not in the loaded result are skipped.
                            var implied_session = all.Result.Where(X => X.id == implied[i]).FirstOrDefault();
                            if (implied_session != null) { implied_sessions.Add(implied_session); }
                        }

                        // Sort key is start text, then order padded to 8 digits (missing order
                        // counts as 00000000), then lower-cased name. Padding makes order 12 sort
                        // after 9 in string comparison. Because start_local is compared as text,
                        // the ordering follows its string form.
                        var ordered_list = implied_sessions.OrderBy(es => es.start_local.ToString() + "##" +
                        ((!es.order.HasValue) ? "00000000" : es.order.Value.ToString("00000000")) + "##" + es.name.ToLower());
                        // Each implied row is followed by a white 1-unit separator line.
                        foreach (var eventSchedule in ordered_list)
                        {
                            impliedSessionsLayout.Children.Add(ImpliedSessionLayout(eventSchedule));
                            impliedSessionsLayout.Children.Add(rallavio.Util.ViewUtil.Line(Colors.White, 1));
                        }

                        backgroundLayout.Children.Add(impliedSessionsLayout);
                    }
                }

                // The action bar (participants, choose or cancel, favourite) exists only when the
                // attendee has joined the event and the session is selectable.
                if (zalrarelEvent.joined)
                {
                    if (programItem.is_selectable == true)
                    {
                        // Participants button whose visibility depends on the event's
                        // participant-list setting; its width is bound to that visibility below.
                        var buttonLayout = ParticipantContainer();
                        buttonLayout.Margin = new Thickness(0, 10);

                        StackLayout buttonPlusContainer = new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Start
                        };

                        // A separate spinner from the page-level field of the same name. The
                        // select and cancel taps toggle only this local one.
                        ActivityIndicator indicator = new ActivityIndicator() { IsVisible = false, IsEnabled = false, IsRunning = false };
                        buttonPlusContainer.Children.Add(indicator);

                        Image imagePlus = new Image();
                        imagePlus.HeightRequest = 25;
                        imagePlus.WidthRequest = 25;
                        imagePlus.Source = ImageSource.FromFile("ic_choose_session.png");

                        imagePlus.StyleId = ButtonUtil.PLUS_ICON;

                        TapGestureRecognizer recognizeImageClick = new TapGestureRecognizer();
                        recognizeImageClick.Command = new DebounceCommand(async () =>
                        {
                            indicator.IsVisible = true;
                            indicator.IsEnabled = true;
                            indicator.IsRunning = true;

                            // May show the overlap warning first and returns false when the user
                            // backs out.
                            var response = await UpdateSelectStatus(true);

                            indicator.IsRunning = false;
                            indicator.IsVisible = false;
                            indicator.IsEnabled = false;

                            // Only a confirmed selection updates the banner and the block model. A
                            // cancelled overlap dialog or a failure returns false and leaves both
                            // unchanged.
                            if (response == true)
                            {
                                sessionSelectedBanner.IsVisible = true;
                                if (blockItem != null && blockItem.BlockModel != null)
                                {
                                    // Tells the block list that this item is now selected, so it
                                    // matches the detail page.
                                    blockItem.BlockModel.SelectItem.Execute(blockItem);
                                }
                            }
                            
                            await RefreshSchedule();
                        });
                        
                        imagePlus.GestureRecognizers.Add(recognizeImageClick);

                        Image imageCancel = new Image();
                        imageCancel.HeightRequest = 28;
                        imageCancel.WidthRequest = 32;
                        imageCancel.Source = ImageSource.FromFile("ic_cancel.png");

                        imageCancel.StyleId = ButtonUtil.PLUS_ICON;

                        TapGestureRecognizer recognizeImageCancel = new TapGestureRecognizer();
                        recognizeImageCancel.Command = new DebounceCommand(async () =>
                        {
                            indicator.IsVisible = true;
                            indicator.IsEnabled = true;
                            indicator.IsRunning = true;

                            // The result is not checked; see the note below on what follows.
                            await UpdateSelectStatus(false);

                            indicator.IsRunning = false;
                            indicator.IsVisible = false;
                            indicator.IsEnabled = false;

                            // The banner and block model are updated only when opened from a block
                            // item, and regardless of whether deselection succeeded.
                            if (blockItem != null && blockItem.BlockModel != null)
                            {                                
                                sessionSelectedBanner.IsVisible = false;
                                blockItem.BlockModel.UnSelectItems.Execute(blockItem);
                            }

                            await RefreshSchedule();

                        });
                        
                        imageCancel.GestureRecognizers.Add(recognizeImageCancel);

                        Label labelPlus = new Label
                        {
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            Text = zalrarelEvent.GetLocalizedString("label.choose_session"),
                            TextColor = AppUtil.COLOR_WHITE,
                            FontSize = AppUtil.FontSizeDefault,
                            FontAttributes = FontAttributes.Bold,
                            HorizontalTextAlignment = TextAlignment.End
                        };

                        Label labelCancel = new Label
                        {
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            Text = zalrarelEvent.GetLocalizedString("label.deselect_session"),
                            TextColor = AppUtil.COLOR_WHITE,
                            FontSize = AppUtil.FontSizeDefault,
                            FontAttributes = FontAttributes.Bold,
                            HorizontalTextAlignment = TextAlignment.End
                        };


                        // cancel layout
                        cancelSessionContainer = new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            Spacing = 5,
                            Margin = new Thickness(0, 10),
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            Children = { imageCancel, labelCancel }
                        };

                        // choose Layout
                        StackLayout chooseSessionContainer = new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            Spacing = 5,
                            Margin = new Thickness(0, 10),
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Children = { imagePlus, labelPlus }
                        };


                        // Three columns: participants button, choose or cancel control, favourite
                        // button. The first two have bound widths that can shrink to zero.
                        Grid functionalityContainer = new Grid
                        {
                            BackgroundColor = zalrarelEvent.SecondaryColor,
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        };

                        // Always placed in the third column, which keeps star width.
                        var favorite_button = new rallavio.Views.Components.Program.ProgramFavoriteButton(zalrarelEvent);

                        // The participants column takes star width only while the participants
                        // button is visible and collapses to zero otherwise.
                        var colAuto = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Absolute) };
                        colAuto.SetBinding(ColumnDefinition.WidthProperty, "IsVisible", BindingMode.Default,new rallavio.Converters.BoolToValueConverter<GridLength>(new GridLength(0, GridUnitType.Absolute), GridLength.Star));
                        // The binding source is the participants button, not the session, so the
                        // "IsVisible" path reads that button's visibility.
                        colAuto.BindingContext = buttonLayout;
                        var colProgrammed = new ColumnDefinition();

                        // The middle column collapses only when workshop selection is on, the
                        // session is not selected and it is not full. In every other case it keeps
                        // star width for the cancel or choose control.
                        var bingingProgrammed = new MultiBinding { Bindings = new Collection<BindingBase>
                        {
                            new Binding { Path = "is_selected", Converter = new CustomConverter<bool,bool>(X => X == false || workshop_selection == false)},
                            new Binding { Path = "is_full", Converter = new CustomConverter<bool,bool>(X => X == true || workshop_selection == false) },
                        }, Converter = new rallavio.Converters.AllTrueToValueConverter<GridLength>(GridLength.Star, new GridLength(0, GridUnitType.Absolute)) };

                        colProgrammed.SetBinding(ColumnDefinition.WidthProperty, bingingProgrammed);

                        // Star width, so the favourite button always keeps its share of the bar.
                        var colChooseSessionPlaceeholder = new ColumnDefinition{ Width = GridLength.Star };

                        functionalityContainer.ColumnDefinitions.Add(colAuto);
                        functionalityContainer.ColumnDefinitions.Add(colProgrammed);
                        functionalityContainer.ColumnDefinitions.Add(colChooseSessionPlaceeholder);

                       
                        functionalityContainer.Add(buttonLayout, 0, 0);
                        
                        // Cancel and choose share column 1; their visibility conditions on
                        // is_selected never both hold, so at most one of them shows.
                        cancelSessionContainer.SetBinding(VisualElement.IsVisibleProperty, "is_selected", BindingMode.Default,
                            new rallavio.Views.NewScheduleList.CustomConverter<bool, bool>(X => X == true && workshop_selection));
                        
                        functionalityContainer.Add(cancelSessionContainer, 1, 0);
                        // Choose shows only when workshop selection is on, the session is not
                        // selected and it is not full. Example: a full session that is not
                        // selected fails the second check, so neither choose nor cancel is shown.
                        var visibilityBinding = new MultiBinding
                        {
                            Bindings = new Collection<BindingBase>
                            {
                                new Binding { Path = "is_selected", Converter = new CustomConverter<bool,bool>(X => X == false && workshop_selection == true)},
                                new Binding { Path = "is_full", Converter = new CustomConverter<bool,bool>(X => X == false) },
                            },

                            Converter = new rallavio.Converters.AllTrueValueConverter()
                        };

                        chooseSessionContainer.SetBinding(VisualElement.IsVisibleProperty, visibilityBinding);

                        functionalityContainer.Add(chooseSessionContainer, 1, 0);

                        functionalityContainer.Add(favorite_button, 2, 0);

                        // The banner is shown while is_selected is true; the converter is given
                        // false first and true second, the opposite order from the width converter
                        // above.
                        sessionSelectedBanner.SetBinding(VisualElement.IsVisibleProperty, "is_selected", BindingMode.Default, 
                                new rallavio.Converters.BoolToValueConverter<bool>(false, true));

                        buttonPlusContainer.Children.Add(functionalityContainer);

                        backgroundLayout.Children.Add(buttonPlusContainer);
                    }
                }

                // HTML description block, padded to the page margins on the web-content
                // background.
                StackLayout textScrollView = new StackLayout
                {
                    Padding = new Thickness(AppUtil.LEFT_MARGIN_1,5,AppUtil.RIGHT_MARGIN_1,5),
                    BackgroundColor = Configuration.WEBVIEW_CONTENT_BACKGROUND_COLOR,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                // The description views are always built, but they are attached only when the text
                // is not blank.
                foreach (Microsoft.Maui.Controls.View view in ViewUtil.FormatHTMLString(programItem.description, zalrarelEvent))
                {
                    textScrollView.Children.Add(view);
                }

                if(!string.IsNullOrWhiteSpace(programItem.description))
                {
                    backgroundLayout.Children.Add(textScrollView);
                }

                View participantBar;
                // Speed-date sessions show the expert card grid, which waits for a meetings fetch;
                // other sessions get the plain speaker list.
                if(programItem.is_speeddate)
                {
                    participantBar = await CreateExpertLayout();
                }
                else
                {
                    participantBar = CreateSpeakerLayout();
                }

                backgroundLayout.Children.Add(participantBar);

                // ?. does not guard assignees itself; the comparison is only false when
                // programItem is null.
                if(programItem?.assignees.Count > 0)
                {
                    var assigneeBar = CreateAssigneeLayout();
                    backgroundLayout.Children.Add(assigneeBar);
                }

                // Category chips are added only when the session has at least one category.
                if (programItem.categories.Count > 0)
                {
                    View labelsContainer = TagsLayout();

                    backgroundLayout.Children.Add(labelsContainer);
                }

                // The longer description goes below the speakers, assignees and tags, in its own
                // HTML block.
                if (!string.IsNullOrWhiteSpace(programItem.full_description))
                {
                    StackLayout additionalTextScrollView = new StackLayout
                    {
                        Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, AppUtil.RIGHT_MARGIN_1, 0),
                        BackgroundColor = Configuration.WEBVIEW_CONTENT_BACKGROUND_COLOR,
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    };

                    foreach (View view in ViewUtil.FormatHTMLString(programItem.full_description, zalrarelEvent))
                    {
                        additionalTextScrollView.Children.Add(view);
                    }

                    backgroundLayout.Children.Add(additionalTextScrollView);
                }

                // The live voting button is added only when the configured vote exists in the
                // event's list and is open now. The spinner is hidden even if the fetch throws;
                // the outer catch then logs the error and the page is left unfinished.
                if(programItem?.vote_id > 0)
                {
                    // Get Live Voting
                    LiveVoting openVoting = null;
                    try
                    {
                        ViewUtil.ShowIndicator(this.indicator);
                        // Votings are fetched afresh each time the page is pushed; only one whose
                        // id equals vote_id and is_open is true counts.
                        var list = await AppSessionUtil.getEvnezaService().GetLiveVotings(zalrarelEvent.id);

                        openVoting = list.Where(v => v.is_open == true && v.id == programItem?.vote_id).FirstOrDefault();
                    }
                    finally
                    {
                        ViewUtil.HideIndicator(this.indicator);
                    }
                    //  if open, append click button

                    if(openVoting != null)
                    {
                        TapGestureRecognizer recognizeliveVotingClick = new TapGestureRecognizer();
                        recognizeliveVotingClick.Command = new DebounceCommand(async () =>
                        {
                            await Navigation.PushAsync(new rallavio.Views.LiveVoting.LiveVotingQuestionScreen(zalrarelEvent, openVoting));
                        });
                        var liveVoteLayout = this.LiveVotingContainer();
                        // The voting becomes the binding context of its container, and tapping
                        // opens the questions for that voting.
                        liveVoteLayout.BindingContext = openVoting;
                        liveVoteLayout.GestureRecognizers.Add(recognizeliveVotingClick);

                        
                        // Wrapped in a padded bar of the secondary colour and placed at the top of
                        // the bottom area, above the content buttons.
                        bottomArea.Children.Add(new StackLayout
                        {
                            BackgroundColor = zalrarelEvent.SecondaryColor,
                            Padding = new Thickness(5),
                            Children = { liveVoteLayout }
                        });
                    }
                }

                var shareButton = new rallavio.Views.Components.SessionContentButton(zalrarelEvent, zalrarelEvent.PrimaryColor);
                // The content button shows only while session_content_url is not empty.
                shareButton.SetBinding(ContentView.IsVisibleProperty, "session_content_url", BindingMode.Default, new NotEmptyConverter());

                var waitingRoomButton = new rallavio.Views.Components.WaitingRoomButton(zalrarelEvent);
                // Shown while the session's show_waiting_room flag is true.
                waitingRoomButton.SetBinding(ContentView.IsVisibleProperty, "show_waiting_room");
                
                Grid bottomButtonLayout = new Grid
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    ColumnSpacing = 5,
                    Margin = new Thickness(10, 5, 10, 5)
                };

                // Star weights 120:180 split the width 40% waiting room, 60% session content.
                bottomButtonLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120, GridUnitType.Star) });
                bottomButtonLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180, GridUnitType.Star) });

                bottomButtonLayout.Add(waitingRoomButton, 0, 0);
                bottomButtonLayout.Add(shareButton, 1, 0);
                

                bottomArea.Children.Add(bottomButtonLayout);

                // The rating section needs rating turned on for both the event and the session.
                if (zalrarelEvent.rate_enabled == true && programItem.rate_enabled == true)
                {
                    // The rating header uses the primary colour unless a question is shown, in
                    // which case it turns transparent under the question.
                    Color ratingBackgroundColor = primaryColor;
                    // Rating needs a joined event with rating open. For selectable sessions the
                    // attendee must also have selected it; for non-selectable sessions that part
                    // is always met.
                    bool ratingEnabled = (zalrarelEvent.joined) && (zalrarelEvent.is_rate_open) &&
                        ((programItem.is_selectable == true) 
                            ? (programItem.is_selected == true) : true);
                     
                    // The non-short-circuit & still evaluates ratingEnabled, but both operands are
                    // plain bools, so the result matches &&.
                    if (!string.IsNullOrEmpty(programItem.rate_question) & ratingEnabled)
                    {
                        // A primary-coloured divider line and the question text come before the
                        // rating row, and only when rating is enabled.
                        backgroundLayout.Children.Add(new Microsoft.Maui.Controls.BoxView()
                        {
                            HeightRequest = 1,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            BackgroundColor = primaryColor

                        });

                        ratingBackgroundColor = Colors.Transparent;

                        backgroundLayout.Children.Add(new StackLayout 
                        {
                            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 3),
                            Children =
                            {
                                new Label
                                {
                                    Text = programItem.rate_question,
                                    TextColor = AppUtil.COLOR_TEXT,
                                    FontSize = AppUtil.FontSizeName,
                                }
                            }
                        });
                    }

                    // The control is disabled when rating is not enabled. Its callback returns
                    // whether the rating was stored, and the page adds no further handling of that
                    // result.
                    var ratingSessionLayout = new RateLayout(5, 30, false)
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        TranslationX = 5,
                        IsEnabled = ratingEnabled,
                        PrimaryColor = zalrarelEvent.PrimaryColor,
                        OnRateFuncAsync = async (int rating) =>
                        {
                            bool status = false;

                            // Re-tapping the current rating skips the network call and is reported
                            // as success.
                            if(rating == programItem.rate_mine) { return true; }

                            try
                            {
                                // Sends the new rating for this session through the service
                                // captured above.
                                status = await service.RateProgram(rating, programItem);
                            }
                            catch (WebException wex)
                            {
                                // Store information about the web exception
                                CapturedWebException = ExceptionDispatchInfo.Capture(wex);
                            }
                            catch (Exception ex)
                            {
                                // Store information about the normal exception
                                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
                            }                                        

                            // Any exception captured above is surfaced here. status stays false
                            // after a failure, so the rating control can revert.
                            await ProcessException(false, true);

                            return status;
                        }
                    };

                    // Header row with the localized rate label and the rating control, using the
                    // background chosen above.
                    var rateLayout = ViewUtil.getDoubleLabelHeader(zalrarelEvent.GetLocalizedString("label.rate"), ratingSessionLayout, AppUtil.COLOR_TEXT, ratingBackgroundColor, 0);
                    var tapGestureRate = new TapGestureRecognizer();

                    // Tapping the header opens the rating results only when the event makes them
                    // visible; otherwise the tap does nothing.
                    tapGestureRate.Command = new DebounceCommand(async () =>
                    {
                        if (zalrarelEvent.rate_results_visible == true)
                        {
                            await Navigation.PushAsync(new RatingDetailScreen(this.zalrarelEvent, this.programItem, this.all, false));
                        }
                    });

                    rateLayout.GestureRecognizers.Add(tapGestureRate);

                    // Highlight a disabled rating tap the programItem not in selecteditems
                    if (ratingEnabled == false) { rateLayout.Opacity = 0.5; }
                    backgroundLayout.Children.Add(rateLayout);

                    // Only a positive stored rating is shown; zero means not rated yet.
                    if (programItem.rate_mine > 0)
                    {
                        ratingSessionLayout.DisplayRating(programItem.rate_mine);
                    }
                }

                // Swapping the content in last replaces the spinner in one step; this line is
                // reached only when nothing above threw.
                verticalScrollView.Content = backgroundLayout;
                verticalScrollView.IsClippedToBounds = true;
            }
            catch(Exception ex)
            {
                // Logged under a fixed tag; the method still reports success to its caller.
                App.ErrorTracker.LogException(ex, "ProgramItemDetailScreen::AfterPush");
            }

            return true;
        }

        /// <summary>
        /// One wrapping row per session category: the category name in capitals, then a coloured
        /// chip for each selected option.
        /// </summary>
        private View TagsLayout()
        {
            StackLayout labelsLayout = new StackLayout
            {
                Padding = new Thickness(10, 0, 0, 10),
                Spacing = 5,
                Orientation = StackOrientation.Vertical
            };
            foreach (var category in this.programItem.categories)
            {
                // WrapLayout lets the chips flow onto further lines when a category has many
                // options.
                Util.WrapLayout categoryValuesGrid = new Util.WrapLayout();
                categoryValuesGrid.Children.Add(new ContentView
                {
                    Padding = new Thickness(0, 2, 5, 2),
                    Content = new Label
                    {
                        Text = category.name.ToUpper(),
                        TextColor = AppUtil.COLOR_TEXT,
                        FontSize = AppUtil.FontSizeSmall
                    }
                });

                foreach (var label in category.options)
                {
                    Color managerColor = Colors.Black;
                    // An option's colour is looked up by category name and option name in the full
                    // event categories, defaulting to black when not found. The break only ends
                    // the inner loop, so a later category with the same name can override the
                    // colour.
                    foreach (var c in this.all.Categories)
                    {
                        if (c.name == category.name)
                        {
                            foreach (var o in c.options)
                            {
                                if (o.name == label)
                                {
                                    managerColor = ViewUtil.parseColor(o.color);
                                    break;
                                }
                            }
                        }
                    }

                    // Each chip shows the option text in white on the resolved colour, with a
                    // small right and bottom margin between chips.
                    categoryValuesGrid.Children.Add(new ContentView
                    {
                        Padding = new Thickness(6, 2),
                        Margin = new Thickness(0, 0, 4, 3),
                        BackgroundColor = managerColor,
                        Content = new Label
                        {
                            Text = label,
                            TextColor = Colors.White,
                            FontSize = AppUtil.FontSizeSmall,
                        }
                    });
                }
                labelsLayout.Children.Add(categoryValuesGrid);
            }

            return labelsLayout;
        }

        /// <summary>
        /// Builds the participants button, which opens the participant list of this session.
        /// </summary>
        StackLayout ParticipantContainer()
        {
            Image imagePlus = new Image();
            imagePlus.HeightRequest = 28;
            imagePlus.WidthRequest = 30;
            imagePlus.Source = ImageSource.FromFile("ic_participant.png");
            imagePlus.HorizontalOptions = LayoutOptions.Center;

            Label labelPlus = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = zalrarelEvent.GetLocalizedString("label.participants"),
                TextColor = AppUtil.COLOR_WHITE,
                FontSize = AppUtil.FontSizeDefault,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.End
            };

            StackLayout buttonPlusContainer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            

            buttonPlusContainer.Children.Add(imagePlus);
            buttonPlusContainer.Children.Add(labelPlus);

            // Show according to flows
            buttonPlusContainer.SetBinding(VisualElement.IsVisibleProperty, "is_selected", BindingMode.Default, 
                new rallavio.Views.NewScheduleList.CustomConverter<bool, bool>(sel => { return zalrarelEvent.settings.workshop_participants_list == Setting.WorkshopParticipantsList.AllVisibleNoConfirm 
                      || zalrarelEvent.settings.workshop_participants_list == Setting.WorkshopParticipantsList.AllVisibleOnlyofSelected && sel; }));
            
            TapGestureRecognizer recognizeImageClick = new TapGestureRecognizer();
            recognizeImageClick.Command = new DebounceCommand(async () =>
            {
                // The waiting-room flag is read when tapped, not when the button is built.
                await Navigation.PushAsync(new ProgramParticipantsScreen(programItem, zalrarelEvent, programItem.waiting_room_open));
            });
            buttonPlusContainer.GestureRecognizers.Add(recognizeImageClick);

            return buttonPlusContainer;
        }

        /// <summary>
        /// Builds the live-voting button: a vote icon above the event's configured vote label, in
        /// white.
        /// </summary>
        StackLayout LiveVotingContainer()
        {
            Image imagePlus = new Image();
            imagePlus.HeightRequest = 28;
            imagePlus.WidthRequest = 30;
            imagePlus.Source = ImageSource.FromFile("vote_icon.png");
            imagePlus.HorizontalOptions = LayoutOptions.CenterAndExpand;

            Label labelPlus = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = zalrarelEvent.settings.vote_label,
                TextColor = Colors.White,
                FontSize = AppUtil.FontSizeName,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.End
            };

            StackLayout buttonPlusContainer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            buttonPlusContainer.Children.Add(imagePlus);
            buttonPlusContainer.Children.Add(labelPlus);

            StackLayout framingContainer = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            framingContainer.Children.Add(buttonPlusContainer);

            // Half the screen width so the voting button shares the bottom area.
            framingContainer.WidthRequest = App.ScreenWidth / 2;

            return framingContainer;
        }
                
        public async Task RefreshSchedule()
        {
        }

        /// <summary>
        /// Selects or deselects programItem on the server. On select it first warns about overlaps
        /// with sessions already selected, then applies the server's lists of deselected and
        /// selected ids to the local store and to all.Result. It returns the server's selected
        /// flag, and false when the user backs out, capacity is reached or any exception occurs.
        /// </summary>
        public async Task<bool> UpdateSelectStatus(bool isSelected)
        {            
            EvnezaService service = AppSessionUtil.getEvnezaService();
            // Captured exceptions are cleared first so ProcessException reports only failures from
            // this call.
            CapturedNormalException = null;
            CapturedWebException = null;

            bool status = false;

            try
            {
                if (isSelected == true)
                {
                    // The whole program is fetched again so that overlaps are checked against the
                    // current selection state.
                    var list = await service.GetEventProgramAsync(this.zalrarelEvent, false);
                    var schedules = list.Response.Result;
                    foreach (EventSchedule schedule in schedules)
                    {
                        // Only sessions this attendee has already selected, and that overlap the
                        // target, trigger the warning. Confirming one dialog breaks out of the
                        // loop, so at most one overlap is ever shown.
                        if ((schedule.is_selectable == true) && (schedule.is_selected == true) && schedule.Overlaps(programItem))
                        {
                            // Starts the dialog text with the overlapping session's time and name.
                            string message = FormatSessionName(schedule, zalrarelEvent);
                            // Implied sub-sessions of the overlapping session are listed too, but
                            // only those that themselves overlap the target.
                            if (schedule.implied != null)
                            {
                                foreach(int impliedSessionID in schedule.implied)
                                {
                                    var implied = schedules.Where(X => X.id == impliedSessionID).FirstOrDefault();
                                    if(implied != null && implied.Overlaps(programItem))
                                    {
                                        message += FormatSessionName(implied, zalrarelEvent);
                                    }
                                }
                            }
                            // The overlap lines sit between the localized start and end texts; the
                            // dialog offers continue (true) and back (false).
                            string dialogMessage = zalrarelEvent.GetLocalizedString("message.overlapping-choice-start")
                                                   + message
                                                   + "\n" + zalrarelEvent.GetLocalizedString("message.overlapping-choice-end");
                            bool response = await DisplayAlert(zalrarelEvent.GetLocalizedString("label.warning"), dialogMessage,
                                zalrarelEvent.GetLocalizedString("label.continue"), zalrarelEvent.GetLocalizedString("label.back"));
                            if (response == true)
                            {
                                break;
                            }
                            else
                            {
                                // Choosing "back" aborts before any server call, so the selection
                                // state is left unchanged.
                                return false;
                            }
                        }
                    }
                }

                // The server response is authoritative: it returns both the ids it deselected (for
                // example, overlaps it resolved) and the ids now selected. Both the local store
                // and the in-memory list are updated from it.
                EventScheduleSelectResult resp = await service.SelectProgram(isSelected, programItem);

                // For a deselect this is still the server's selected flag; the cancel handler does
                // not read it.
                status = resp.selected;

                programItem.UpdateButtonStatus();

                // Deselections are applied before selections, so an id present in both lists ends
                // up selected.
                await EventScheduleService.Instance.UpdateSelectState(resp.deselected, false);
                await EventScheduleService.Instance.UpdateSelectState(resp.selected_ids, true);

                // Every entry in all.Result with a matching id is updated, so duplicate ids are
                // all changed.
                foreach(int deselected in resp.deselected)
                {
                    foreach(EventSchedule es in all.Result)
                    {
                        if(es.id == deselected)
                        {
                            es.is_selected = false;
                        }
                    }
                }

                foreach (int selected in resp.selected_ids)
                {
                    foreach (EventSchedule es in all.Result)
                    {
                        if (es.id == selected)
                        {
                            es.is_selected = true;
                        }
                    }
                }
            }
            catch (ProgramItemCapacityException)
            {
                // Capacity errors only show this dialog and are not captured, so the
                // ProcessException call below has nothing to report for them and status stays
                // false.
                await DisplayAlert(zalrarelEvent.GetLocalizedString("label.error"), zalrarelEvent.GetLocalizedString("message.capacity-reached"),
                                    zalrarelEvent.GetLocalizedString("label.ok"));
            }

            catch (WebException wex)
            {
                // Store information about the web exception
                CapturedWebException = ExceptionDispatchInfo.Capture(wex);
            }
            catch (Exception ex)
            {
                // Store information about the normal exception
                CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            }
            
            // Runs on both success and failure; status stays false unless the server call
            // completed.
            await ProcessException(false, true);

            return status;
        }

        /// <summary>
        /// Formats one overlap line for the warning dialog. The leading newline stacks successive
        /// entries. Example: "\n10:00-11:00 Keynote". With a null venue end, the interpolation
        /// yields an empty string, giving "10:00- Keynote".
        /// </summary>
        private string FormatSessionName(EventSchedule eventSchedule, Event currentEvent)
        {
            if(currentEvent.show_in_user_timezone)
            {
                // Uses device-local times when the event displays user timezone, otherwise venue
                // times, matching the header.
                return "\n" + $"{eventSchedule.start_utc.ToLocalTime():HH:mm}" + "-" + $"{eventSchedule.end_utc.ToLocalTime():HH:mm}" + " " + eventSchedule.name;
            }

            return "\n" + $"{eventSchedule.start:HH:mm}" + "-" + $"{eventSchedule.end:HH:mm}" + " " + eventSchedule.name;
        }
        
        /// <summary>
        /// Builds one implied-session row on the darkened primary colour: start time in an
        /// auto-width column, and the name in a star column that wraps.
        /// </summary>
        public Grid ImpliedSessionLayout(EventSchedule eventSchedule)
        {
            Grid layout = new Grid
            {
                BackgroundColor = zalrarelEvent.PrimaryColor.DarkLuminosity(),
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 10, AppUtil.RIGHT_MARGIN_1, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                },
                ColumnSpacing = 5
            };

            // Same timezone rule as the header: venue start time unless the event displays user
            // timezone.
            layout.Add(new Label
            {
                Text = !zalrarelEvent.show_in_user_timezone ? eventSchedule.start.ToString("HH:mm") : eventSchedule.start_utc.ToLocalTime().ToString("HH:mm"),
                FontSize = AppUtil.FontSizeDefault,
                FontAttributes = FontAttributes.None,
                TextColor = Colors.White
            }, 0, 0);
            
            // Word wrap lets long names run onto several lines while the time stays in the first
            // column.
            layout.Add(new Label
            {
                Text = eventSchedule.name,
                FontSize = AppUtil.FontSizeDefault,
                FontAttributes = FontAttributes.None,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = Colors.White,
                LineBreakMode = LineBreakMode.WordWrap
            }, 1, 0);



            return layout;
        }        

        /// <summary>
        /// Builds a two-column grid of expert cards for a speed-date session. Each card shows the
        /// photo, optional meeting state badge, name, position, company, extra text, a capacity bar
        /// and an invitation button. Meetings are fetched once, and every card filters that same
        /// list.
        /// </summary>
        protected async Task<Grid> CreateExpertLayout()
        {
            var meetings = new List<Meeting>();
            try
            {
                var conference_meetings = await AppSessionUtil.getEvnezaService().GetMeetingsAsync(zalrarelEvent.id);
                foreach (Meeting m in conference_meetings)
                {
                    // Only non-cancelled meetings that fall entirely within the session's start
                    // and end are kept.
                    if (!m.cancelled)
                        if (m.start >= programItem.start)
                            if (m.end <= programItem.end)
                                meetings.Add(m);
                }
            }
            catch (Exception)
            { }

            Grid layout = new Grid();
            layout.Margin = 8;
            layout.RowSpacing = 15;
            layout.ColumnSpacing = 15;

            ColumnDefinition col = new ColumnDefinition { Width = GridLength.Star };
            layout.ColumnDefinitions.Add(col);
            layout.ColumnDefinitions.Add(col);

            RowDefinition row = new RowDefinition { Height = GridLength.Auto };

            int i = 0;
            // Speakers with order below 1000 sort by occupied/free capacity ratio ascending, so
            // fuller experts sink; order 1000 or more sorts as 0 and comes first. Example: 3
            // occupied, 1 free gives 3.0; 1 occupied, 3 free gives 0.33 and is placed earlier.
            // With zero free capacity the float division yields infinity or NaN instead of
            // throwing.
            foreach (var speaker in this.programItem.speakers.OrderBy(s => s.order < 1000 ? (s.occupied_speeddate_capacity * 1.0f / (s.free_speeddate_capacity * 1.0f)) : 0.0f).ThenBy(s => s.order))
            {
                // A meeting belongs to this expert when the speaker is the initiator or an
                // invitee's last name equals the speaker's name. The query is deferred and is
                // evaluated again each time Count or First is called.
                var speaker_meetings = from m in meetings
                                       where m.invited.Exists(i => i.user.Last_name == speaker.name) || m.initiator_id == speaker.id
                                       select m;

                // The card photo is 80 by 80 and starts as the no-avatar image, which is replaced
                // only when a photo URL is present.
                CachedImage speaker_image = new CachedImage
                {
                    CacheDuration = TimeSpan.FromDays(30),
                    RetryCount = 1,
                    RetryDelay = 5000,
                    DownsampleToViewSize = true,
                    LoadingPlaceholder = "placeholder.png",
                    ErrorPlaceholder = "no_avatar.png",
                    HeightRequest = 80,
                    WidthRequest = 80,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    Source = "no_avatar.png"
                };
                speaker_image.Transformations.Add(new FFImageLoading.Transformations.CircleTransformation());

                if (!string.IsNullOrEmpty(speaker.photo_url))
                {
                    speaker_image.Source = speaker.photo_url;
                }

                // Vertical card content; filling both ways lets it use the whole frame cell.
                StackLayout name_org_layout = new StackLayout
                {
                    Padding = (Thickness)5,
                    Spacing = 5,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                // With a meeting present, the photo and a state badge are overlaid: photo centred,
                // badge pinned to the top-right corner. State 1 shows the confirmed image.
                if (speaker_meetings.Count() > 0)
                {
                    // The badge reflects only the first matching meeting.
                    Image stateImage = new Image
                    {
                        HorizontalOptions = LayoutOptions.End,
                        Source = speaker_meetings.First().state == 1 ? "Confirm.png" : "NoAction.png",
                        WidthRequest = 40,
                        Aspect = Aspect.AspectFit
                    };
                    AbsoluteLayout.SetLayoutFlags(stateImage, AbsoluteLayoutFlags.PositionProportional);
                    // Proportional positions: x 1 and y 0 pin the badge to the top-right, and x
                    // 0.5 centres the photo horizontally, both at their natural size.
                    AbsoluteLayout.SetLayoutBounds(stateImage, new Rect(1, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    AbsoluteLayout.SetLayoutFlags(speaker_image, AbsoluteLayoutFlags.PositionProportional);
                    AbsoluteLayout.SetLayoutBounds(speaker_image, new Rect(.5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                    name_org_layout.Children.Add(new AbsoluteLayout
                    {
                        Children = { speaker_image, stateImage }
                    });
                }
                else
                {
                    name_org_layout.Children.Add(speaker_image);
                }

                name_org_layout.Children.Add(new Label
                {
                    Text = speaker.name,
                    FontSize = AppUtil.FontSize14,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = AppUtil.COLOR_TEXT,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Fill,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Center
                });

                if (!string.IsNullOrWhiteSpace(speaker.position))
                {
                    name_org_layout.Children.Add(new Label
                    {
                        Text = speaker.position,
                        FontSize = AppUtil.FontSizeName,
                        TextColor = AppUtil.COLOR_TEXT,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Start
                    });
                }

                if (!string.IsNullOrWhiteSpace(speaker.company))
                {
                    name_org_layout.Children.Add(new Label
                    {
                        Text = speaker.company,
                        FontSize = AppUtil.FontSizeName,
                        TextColor = AppUtil.COLOR_TEXT,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Start
                    });
                }

                if (!string.IsNullOrWhiteSpace(speaker.speaker_extra))
                {
                    name_org_layout.Children.Add(new Label
                    {
                        Text = speaker.speaker_extra,
                        FontSize = AppUtil.FontSizeName,
                        TextColor = AppUtil.COLOR_TEXT,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.End
                    });
                }

                // The expanding spacer pushes the capacity bar and the button to the bottom of the
                // card.
                name_org_layout.Children.Add(new BoxView
                {
                    HeightRequest=1,
                    VerticalOptions = LayoutOptions.EndAndExpand
                });

                // The product is zero when either slots or capacity is zero, so this check also
                // keeps the division below from running with a zero divisor.
                if (speaker.number_of_speeddate_slots * speaker.speeddate_capacity != 0)
                {
                    //Collect data and make bar
                    BoxView rest = new BoxView { BackgroundColor = Colors.WhiteSmoke, HeightRequest = 15 };
                    AbsoluteLayout.SetLayoutFlags(rest, AbsoluteLayoutFlags.All);
                    // The grey background bar covers the whole absolute layout, so the coloured
                    // fill shows against it.
                    AbsoluteLayout.SetLayoutBounds(rest, new Rect(0, 0, 1, 1));

                    // Fraction of total speed-date capacity already taken. Example: 2 slots of
                    // capacity 3 with 3 occupied gives 3 / 6 = 0.5, a half-width bar.
                    float progress = speaker.occupied_speeddate_capacity * 1.0f / (speaker.number_of_speeddate_slots * speaker.speeddate_capacity * 1.0f);

                    BoxView fill = new BoxView
                    {
                        HeightRequest = 15,
                        BackgroundColor = new Color(2 * progress, 2 * (1 - progress), 0)
                    };
                    AbsoluteLayout.SetLayoutFlags(fill, AbsoluteLayoutFlags.All);
                    // The fill is sized proportionally, so its width is progress times the bar
                    // width.
                    AbsoluteLayout.SetLayoutBounds(fill, new Rect(0, 0, progress, 1));


                    Microsoft.Maui.Controls.Label capacityLabel = new Label
                    {
                        HeightRequest = 15,
                        FontSize = 10,
                        Text = $"{speaker.free_speeddate_capacity} free"
                    };
                    AbsoluteLayout.SetLayoutFlags(capacityLabel, AbsoluteLayoutFlags.PositionProportional);
                    AbsoluteLayout.SetLayoutBounds(capacityLabel, new Rect(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                    name_org_layout.Children.Add(new AbsoluteLayout
                    {
                        Padding = new Thickness(15, 1, 15, 0),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.End,
                        Children = { rest, fill, capacityLabel }
                    });
                }




                

                // The button text depends on whether a meeting already exists for this expert when
                // the card is built.
                var setBtn = new rallavio.Util.ZALRARELButton() 
                {
                    Text = speaker_meetings.Count() > 0 ? zalrarelEvent.GetLocalizedString("label.show.invitation") : zalrarelEvent.GetLocalizedString("label.send.invitation"),
                    BorderColor = primaryColor,
                    BackgroundColor = primaryColor,
                    TextColor = Colors.White,
                    StyleId = ButtonUtil.APPOINTMENT_BUTTON,
                    CornerRadius = 5,
                    FontSize = AppUtil.FontSize14,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.End,
                    HeightRequest = 35
                };

                // At tap time the first matching meeting is opened; with no meeting, the
                // invitation flow for this speaker starts instead.
                setBtn.Command = new rallavio.Util.DebounceCommand(async () =>
                {
                    if (speaker_meetings.Count() > 0)
                    {
                        await App.PushAsync(new MeetingDetailScreen(zalrarelEvent, speaker_meetings.First()), true);
                    }
                    else
                    {
                        await AppUtil.OpenSpeakerAppointment(zalrarelEvent, speaker, programItem);
                    }
                });

                name_org_layout.Children.Add(setBtn);


                // The card opens the speaker page only when there is something to show: a user
                // account, a non-empty description, a linkedin_url, or a positive id on a
                // speed-date session.
                if(speaker.user_id > 0 || !AppUtil.IsEmptyText(speaker.description) || !string.IsNullOrWhiteSpace(speaker.linkedin_url) || (programItem.is_speeddate && speaker.id > 0))
                {
                    var tapGesture = new TapGestureRecognizer
                    {
                        Command = new rallavio.Util.DebounceCommand(async () =>
                        {
                            await AppUtil.OpenSpeaker(zalrarelEvent, speaker, programItem);
                        }),
                        NumberOfTapsRequired = 1
                    };

                    name_org_layout.GestureRecognizers.Add(tapGesture);
                }

                // Two cards per row: a new auto-height row is added only for every even index, and
                // the card goes to column i % 2, row i / 2. Example: i = 3 lands in column 1, row
                // 1.
                if (i % 2 == 0)
                    layout.RowDefinitions.Add(row);

                layout.Add(new Microsoft.Maui.Controls.Frame
                {
                    BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                    CornerRadius = 8,
                    Padding = (Thickness)5,
                    HasShadow = true,
                    Content = name_org_layout
                }, i % 2, i / 2);


                // Card index that drives the column and row placement above.
                i++;
            }

            return layout;
        }

    }
}
