/*
 * Shows one event's questions as a list under a tab bar with an All tab, one tab per question
 * category and a My tab, plus an optional search field and a panel for subscribing to category
 * groups. getRestData fetches the questions from the service into tempQuestionList. RefreshList
 * then filters a copy of that list by the selected tab and the search text, and hands the result
 * to the QuestionList view on the main thread. Tab selection, search completion, clearing the
 * search, pull-to-refresh and upload messages all lead back to RefreshList or to the list's
 * refresh command. The groups panel and the question list share one vertical slot and are swapped
 * by the groups icon and HideGroups. Upload-message and event property handlers are attached in
 * OnAppearing and detached in OnDisappearing.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using System.Net;
using System.Runtime.ExceptionServices;
using rallavio.Extensions;
using rallavio.Util;
using rallavio.Views;

namespace rallavio;

public class EventQuestionScreen : ZALRARELContentPage
{
    /// <summary>
    /// Overlaid on the list in questionListViewLayout; StartListRefresh shows it, and it is hidden
    /// at the end of RefreshList or when a fetch fails.
    /// </summary>
    ActivityIndicator indicator;
    /// <summary>
    /// The filtered list last handed to the list view; getRestData also rebuilds it while
    /// collecting the fetched questions.
    /// </summary>
    private List<AskedQuestion> questionList = new List<AskedQuestion>();
    /// <summary>
    /// The full, unfiltered set from the last successful fetch; RefreshList filters a copy of it
    /// and the upload handlers search its attachments.
    /// </summary>
    private List<AskedQuestion> tempQuestionList = new List<AskedQuestion>();
    
    Event zalrarelEvent;
    private Microsoft.Maui.Controls.Layout navigationLayout;
    Microsoft.Maui.Graphics.Color primaryColor;
    /// <summary>
    /// Assigned in getRestData, so code that uses it (subscription calls, the My filter) depends on
    /// a fetch having started first.
    /// </summary>
    private EvnezaService app;
    ZALRARELEntry searchTxt;
    /// <summary>
    /// The ListView returned by GetAllEventQuestionListView; null until the first RefreshList,
    /// which skips a run while this view reports refreshing.
    /// </summary>
    ListView questionListView;
    private Microsoft.Maui.Controls.StackLayout searchTxtLayout;
    private QuestionList eventQuestionList;
    private Microsoft.Maui.Controls.StackLayout groupsOptions;
    private Microsoft.Maui.Controls.ScrollView groupsScrollView;
    private Microsoft.Maui.Controls.View postQuestionButton;
    private Microsoft.Maui.Controls.View joinGroupButton;
    private Microsoft.Maui.Controls.StackLayout searchWrapperLayout;
    private Microsoft.Maui.Controls.ContentView tabSearchIcon;
    private Microsoft.Maui.Controls.ContentView tabGroupsIcon;
    private ScrollTabBar scrollBar;
    private Microsoft.Maui.Controls.Grid questionListViewLayout;
    /// <summary>
    /// One checkbox per subscribable category, in category order; each Value holds the category id,
    /// which the join button uses to find the right checkbox.
    /// </summary>
    private List<CheckBox> checkboxes = new List<CheckBox>();
    /// <summary>
    /// The tab that was active when the groups panel opened; it is reactivated when the groups icon
    /// is tapped again.
    /// </summary>
    private ScrollTabBarButton previousSelectedTab;
    /// <summary>
    /// True only when Q&amp;A is enabled and the user has joined; it gates every place the post
    /// button is shown.
    /// </summary>
    private bool userCanPostQuestions = true;
    /// <summary>
    /// Category whose tab starts active; AfterPush scrolls the tab bar to it.
    /// </summary>
    private int? _highlightCategoryId; 
    
    /// <summary>
    /// Builds the whole layout but loads no questions; AfterPush or OnRefresh start getRestData.
    /// When highlightCategoryId matches a category id, that category's tab starts active instead of
    /// All.
    /// </summary>
    public EventQuestionScreen(Event zalrarelEvent, int? highlightCategoryId = null)
    {
        this.HideSoftInputOnTapped = true;
        NavigationPage.SetHasNavigationBar(this, false);
        this.zalrarelEvent = zalrarelEvent;
        this.indicator = new ActivityIndicator();
        _highlightCategoryId = highlightCategoryId;
        this.primaryColor = zalrarelEvent.PrimaryColor;
        this.navigationLayout = NavigationUtil.MainNavigationBar(this.Navigation, zalrarelEvent, "qa");

        // The spinner runs from construction until the first RefreshList or a failed fetch hides
        // it.
        ViewUtil.ShowIndicator(this.indicator);

        View headerLayout = ViewUtil.getDoubleLabelHeader(zalrarelEvent.GetLocalizedString("label.questions"), zalrarelEvent.name, primaryColor, primaryColor);
        headerLayout.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        
        this.userCanPostQuestions = zalrarelEvent.QAEnabled && zalrarelEvent.joined;

        // CreateTabBar already assigns scrollBar and returns the same instance, so this assignment
        // only repeats it.
        scrollBar = CreateTabBar(highlightCategoryId) as ScrollTabBar;
        tabSearchIcon = CreateSearchIcon();
        tabSearchIcon.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        
        tabSearchIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await ShowSearchBar();
            })
        });

        tabGroupsIcon = CreateGroupsIcon();
        tabGroupsIcon.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;

        // Opening the panel clears the current tab's IsActive so no tab looks selected, hides the
        // search bar, tints the icon and swaps the list for the panel. The closing branch only
        // reactivates the saved tab; the panel itself is hidden by HideGroups, which the tab bar's
        // OnTabSelected handler calls.
        tabGroupsIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(() =>
            {
                // True when the panel is currently hidden, meaning this tap opens it.
                var newValue = !groupsScrollView.IsVisible;
                if (newValue)
                {
                    previousSelectedTab = scrollBar.SelectedTab;
                    // reset current SelectedTab from ListView
                    ((ScrollTabBarModel)previousSelectedTab.BindingContext).IsActive = false;
                    HideSearchBar();
                    tabGroupsIcon.BackgroundColor = zalrarelEvent.SecondaryColor;
                    ((ColorizedImage)tabGroupsIcon.Content).Color = Colors.White;
                    groupsScrollView.IsVisible = newValue;
                    questionListViewLayout.IsVisible = !newValue;
                    postQuestionButton.IsVisible = false;
                    tabSearchIcon.IsVisible = false;
                }
                else
                {
                    scrollBar.SetTabActive(previousSelectedTab);
                    previousSelectedTab = null;
                }
            })
        });
        
        // The icon appears only if at least one category is subscribable and not
        // VISIBILITY_ALWAYS. For example, one subscribable category with VISIBILITY_ALWAYS and one
        // with another visibility give a count of 1, so the icon shows; the panel itself still
        // lists both.
        int groupsCount = zalrarelEvent.question_categories.Count(arg => arg.subscribable && arg.visibility != QuestionCategory.VISIBILITY_ALWAYS);
        tabGroupsIcon.IsVisible = groupsCount > 0;
        
        // The tab bar takes the remaining width, the two icons size to their content, and the
        // single row is MainNavigationBarSize high.
        Grid scrollBarLayout = new Grid
        {
            ColumnSpacing = 0,
            HorizontalOptions =  LayoutOptions.FillAndExpand,
            ColumnDefinitions = new ColumnDefinitionCollection {
                new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star)},
                new ColumnDefinition{ Width = GridLength.Auto},
                new ColumnDefinition{ Width = GridLength.Auto}
            },
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition {Height = new GridLength(EventTab.MainNavigationBarSize)},
            }
        };
        
        scrollBarLayout.Add(scrollBar, 0, 0);
        scrollBarLayout.Add(tabSearchIcon, 1, 0);
        scrollBarLayout.Add(tabGroupsIcon, 2, 0);

        // Stacks the tab row above the search area, which stays hidden until ShowSearchBar.
        searchWrapperLayout = new StackLayout
        {
            Padding = 0,
            Orientation = Microsoft.Maui.Controls.StackOrientation.Vertical,
            Spacing = 0,
            Children = {scrollBarLayout, CreateSearchArea()}
        };

        eventQuestionList = new QuestionList
        {
            SeparatorColor =  Configuration.PAGE_BACKGROUND_COLOR,
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR
        };
        // The selection is cleared so tapping the same row again still raises the event; items
        // that are not AskedQuestion open nothing.
        eventQuestionList.ItemTapped += new EventHandler<ItemTappedEventArgs>(async (sender, e) =>
        {
            AskedQuestion question = e.Item as AskedQuestion;
            ((ListView)sender).SelectedItem = null;
            
            if (question != null)
            {
                await App.PushAsync(new QuestionAnswerScreen(question, zalrarelEvent), true);
            }
        });

        eventQuestionList.IsPullToRefreshEnabled = true;
        // Runs off the main thread: a forced fetch, then the spinner stops on the main thread,
        // then RefreshList. IsRefreshing is cleared first because RefreshList returns early while
        // questionListView reports refreshing.
        eventQuestionList.RefreshCommand = new Microsoft.Maui.Controls.Command(()=>
        {
            Task.Run(async () =>
            {
                await RefreshListView();
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    eventQuestionList.IsRefreshing = false;
                });
                RefreshList();
            });
        });

        // List and indicator share one grid cell, so the spinner draws over the list.
        questionListViewLayout = new Grid
        {
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill,
            Children = { eventQuestionList, this.indicator},
        };

        // RefreshButton is shown after a failed fetch; it sets IsRefreshing so the pull spinner
        // appears, then runs the same command as a pull.
        RefreshButton.Clicked += (object sender, EventArgs e) =>
        {
            eventQuestionList.IsRefreshing = true;
            eventQuestionList.RefreshCommand.Execute(null);
        };         
        
        // A header with title and explanation, followed by one row per subscribable category added
        // in the loop below.
        groupsOptions = new Microsoft.Maui.Controls.StackLayout
        {
            Spacing = 1,
            Padding = new Microsoft.Maui.Thickness(0, 1),
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
            Children =
            {
                new Microsoft.Maui.Controls.StackLayout
                {
                    Padding = AppUtil.LEFT_MARGIN_1,
                    BackgroundColor = AppUtil.LIGHTER_BACKGROUND,
                    Children =
                    {
                        // Title
                        new Microsoft.Maui.Controls.Label {FontSize = AppUtil.FontSizeName,
                            Text = zalrarelEvent.GetLocalizedString("title.group-subscription"),
                            TextColor = zalrarelEvent.SecondaryColor,
                            FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold
                        },

                        // Subtitle
                        new Microsoft.Maui.Controls.Label {FontSize = AppUtil.FontSizeName,
                            Text = zalrarelEvent.GetLocalizedString("explain.group-subscription"),
                            TextColor = AppUtil.COLOR_EXTRA_TEXT
                        }
                    }
                }
            }
        };

        // Categories with disable_checkbox get a desaturated checkbox, gray texts and a disabled
        // control, but still appear.
        foreach (var qc in zalrarelEvent.question_categories.Where(arg => arg.subscribable))
        {
            CheckBox checkbox = new CheckBox
            {
                Padding = new Microsoft.Maui.Thickness(AppUtil.LEFT_MARGIN_1),
                Color = qc.disable_checkbox ? zalrarelEvent.PrimaryColor.WithSaturation(0.2f) : zalrarelEvent.PrimaryColor,
                Value = qc.id
            };
            checkboxes.Add(checkbox);
            
            bool status = qc.subscribed;
            // The visual checkbox starts from the category's current subscribed flag.
            Microsoft.Maui.Controls.View cb = checkbox.getCheckBox(status);
            cb.HeightRequest = 50;
            cb.WidthRequest = 50;
            cb.VerticalOptions = LayoutOptions.Center;
            cb.IsEnabled = !qc.disable_checkbox;


            Microsoft.Maui.Controls.Label label = LabelUtil.createLabel(qc.title, Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSizeName), qc.disable_checkbox ? Microsoft.Maui.Graphics.Colors.LightGray : zalrarelEvent.SecondaryColor, Microsoft.Maui.Graphics.Colors.Transparent);
            label.FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold;
            label.VerticalOptions = LayoutOptions.Center;
            label.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;

            ZALRARELButton viewCategoryButton = new ZALRARELButton
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 35,
                WidthRequest = 70,
                BorderWidth = 1,
                BorderColor = zalrarelEvent.SecondaryColor,
                BackgroundColor = zalrarelEvent.SecondaryColor,
                TextColor = Colors.White,
                Text = zalrarelEvent.GetLocalizedString("button.info")
            };
            
            // Leaves the panel by activating the tab whose model Id equals this category's id; if
            // no tab matches, nothing happens.
            viewCategoryButton.Command = new DebounceCommand(() =>
            {
                var tab = qc;
                foreach (var item in scrollBar.Tabs)
                {
                    if (item.BindingContext is ScrollTabBarModel stbm && stbm.Id == tab.id)
                    {
                        scrollBar.SetTabActive(item);
                        break;
                    }
                }
            });
            
            // The row's BindingContext is the category, which the checkbox OnChange reads back
            // when the box is toggled.
            var CheckBoxstkLayout = new Microsoft.Maui.Controls.StackLayout
            {
                BindingContext = qc,
                Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
                BackgroundColor =  Colors.White,
                Spacing = 0,
                MinimumHeightRequest = 50,
                HorizontalOptions =  LayoutOptions.FillAndExpand,
                Padding = new Microsoft.Maui.Thickness(0, AppUtil.SPACE_UNIT / 2, AppUtil.SPACE_UNIT, AppUtil.SPACE_UNIT / 2),
                Children =
                {
                    cb,
                    new Microsoft.Maui.Controls.StackLayout
                    {
                        HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
                        Children =
                        {
                            label,
                            new Microsoft.Maui.Controls.Label
                            {
                                Text = qc.description,
                                FontSize = AppUtil.FontSizeDetails,
                                TextColor = qc.disable_checkbox ? Colors.LightGray : AppUtil.COLOR_EXTRA_TEXT
                            }
                        }
                    },
                    viewCategoryButton
                }
            };

            // Returns the subscription status SubscribeUnsubscribeGroup settled on, which can
            // differ from the requested value if the service call fails.
            checkbox.OnChange = async (bool newValue) => {
                return await SubscribeUnsubscribeGroup((QuestionCategory)CheckBoxstkLayout.BindingContext, newValue);
            };
            
            groupsOptions.Children.Add(CheckBoxstkLayout);
        }

        // Starts hidden; the groups icon and HideGroups toggle it against questionListViewLayout.
        groupsScrollView = new ScrollView
        {
            Content = groupsOptions,
            IsVisible = false,
            VerticalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Colors.White
        };

        postQuestionButton = CreatePostQuestionButton();
        joinGroupButton = CreateJoinGroupButton();
        
        // groupsScrollView and questionListViewLayout sit next to each other in the stack, but
        // only one is visible at a time. RetriveLabel and RefreshButton sit between them.
        ParentStackLayout mainLayout = new ParentStackLayout
        {
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            Spacing = 0,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding=new Microsoft.Maui.Thickness(0, rallavio.Util.AppUtil.TopPaddingMainContent,0,0),
            Children=
            {
                navigationLayout,
                headerLayout,
                searchWrapperLayout,
                RetriveLabel,
                RefreshButton,
                groupsScrollView,
                questionListViewLayout,
                postQuestionButton,
                joinGroupButton
                
            }
        };
        
        // The join button stays hidden until RefreshList shows a category the user can join.
        postQuestionButton.IsVisible = this.userCanPostQuestions;
        joinGroupButton.IsVisible = false;
        this.Content = mainLayout;
        // Subscribed here as well; OnAppearing unsubscribes before subscribing again, so each
        // message keeps one handler.
        SubscribeUploadMessages();
    }

    /// <summary>
    /// Each message carries an attachment uid; the handlers look it up among the attachments of
    /// tempQuestionList and ignore uids they cannot find.
    /// </summary>
    private void SubscribeUploadMessages()
    {
        MessagingCenter.Subscribe<string>(this, "FileUploadFailed", m =>
        {
            var attachment = tempQuestionList?.SelectMany(c => c.attachments).FirstOrDefault(att => att.uid == m);
            if (attachment == null) return;
            // A failed upload is marked and the list is refetched through the refresh command.
            attachment.status = "upload_error";
            eventQuestionList?.RefreshCommand?.Execute(null);
        });

        MessagingCenter.Subscribe<string>(this, "FileUploadSuccess", m =>
        {
            var attachment = tempQuestionList?.SelectMany(c => c.attachments).FirstOrDefault(att => att.uid == m);
	        if (attachment == null) return;
	        // An uploaded mp4 only moves to converting and does not trigger a refresh; every other
	        // type becomes ready and the list is refetched.
	        if (attachment?.mimetype == "video/mp4")
	        {
		        attachment.status = "converting";
		        return;
	        }
	        attachment.status = "ready";
	        eventQuestionList?.RefreshCommand?.Execute(null);
        });
    }

    /// <summary>
    /// Only the QuestionUpdate property triggers a refetch, which is unforced and started on the
    /// main thread without awaiting its result.
    /// </summary>
    private void ZalrarelEvent_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if(e.PropertyName == "QuestionUpdate")
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                getRestData();
            });
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Unsubscribing first keeps repeated appearances, and the constructor's own subscription,
        // from stacking duplicate handlers.
        MessagingCenter.Unsubscribe<string>(this, "FileUploadSuccess");
        MessagingCenter.Unsubscribe<string>(this, "FileUploadFailed");
        SubscribeUploadMessages();
        // Update questions when notification
        zalrarelEvent.PropertyChanged -= ZalrarelEvent_PropertyChanged;
        zalrarelEvent.PropertyChanged += ZalrarelEvent_PropertyChanged;
    }

    protected override void OnDisappearing()
    {
        // These handlers are removed when the page disappears and added again in OnAppearing.
        zalrarelEvent.PropertyChanged -= ZalrarelEvent_PropertyChanged;
        MessagingCenter.Unsubscribe<string>(this, "FileUploadSuccess");
        MessagingCenter.Unsubscribe<string>(this, "FileUploadFailed");
        base.OnDisappearing();

    }

    /// <summary>
    /// Creates a new view on every call; it is used both as the tab-row search icon and as the
    /// leading icon inside the search field. PlatformHelper.OnPlatform picks one of three sizes.
    /// </summary>
    private ContentView CreateSearchIcon()
    {
        int imgSize = PlatformHelper.OnPlatform(24, 24, 27);

        Image img = new Image
        {
            HeightRequest = imgSize,
            WidthRequest = imgSize,
            VerticalOptions = LayoutOptions.Center,
            Source = ImageSource.FromFile("search_icon.png"),
            StyleId = ButtonUtil.SEARCH_ICON
        };

        ContentView view = new ContentView
        {
            Padding = new Microsoft.Maui.Thickness(10, 0),
            HeightRequest = EventTab.MainNavigationBarSize,
            BackgroundColor = Colors.White,
            Content = img
        };

        return view;
    }

    /// <summary>
    /// The content is a ColorizedImage, which the groups toggle casts to recolor white and
    /// HideGroups resets to COLOR_TEXT.
    /// </summary>
    public static ContentView CreateGroupsIcon()
    {
        int imgSize = PlatformHelper.OnPlatform(24, 24, 27);

        var img = new ColorizedImage
        {
            VerticalOptions = LayoutOptions.Center,
            Source = "ic_more_horiz.png",
            HeightRequest = imgSize,
            WidthRequest = imgSize,
            Color =  AppUtil.COLOR_TEXT
        };

        ContentView view = new ContentView
        {
            Padding = new Microsoft.Maui.Thickness(10, 0),
            HeightRequest = EventTab.MainNavigationBarSize,
            BackgroundColor = Colors.White,
            Content = img,
        };

        return view;
    }

    /// <summary>
    /// Opens the question editor. When the selected tab's text is neither the All nor the My label,
    /// the editor receives that tab's ValueId as the preselected category; otherwise it opens
    /// without one.
    /// </summary>
    private View CreatePostQuestionButton()
    {
        ZALRARELButton button = new ZALRARELButton()
        {
            CornerRadius = 5,
            Text = zalrarelEvent.GetLocalizedString("label.post.quest"),
            BackgroundColor = this.primaryColor,
            BorderColor = this.primaryColor,
            TextColor = Colors.White,
            Margin = 5,
            StyleId = ButtonUtil.TAP_QUESTIONBOX,
            Command = new DebounceCommand(async () =>
            {
                if (scrollBar?.SelectedTab?.Text != zalrarelEvent.GetLocalizedString("label.all") &&
                    scrollBar?.SelectedTab?.Text != zalrarelEvent.GetLocalizedString("label.my") && scrollBar?.SelectedTab?.ValueId is {} ValueId) {
                    await App.PushAsync(new AddOrEditQuestionScreen(zalrarelEvent, this.scrollBar.SelectedTab.ValueId), true);
                }
                else
                {
                    await App.PushAsync(new AddOrEditQuestionScreen(zalrarelEvent), true);
                }
            })
        };

        return button;
    }

    /// <summary>
    /// Calls the service to subscribe or unsubscribe, and returns the subscribed flag of the
    /// category the service sends back. On success it also sets the visibility of the matching tab
    /// from the returned listed flag, so subscribing can reveal a tab.
    /// </summary>
    private async Task<bool> SubscribeUnsubscribeGroup(QuestionCategory qcb, bool newValue)
    {
        // Cleared so ProcessException reacts only to an error from this call.
        CapturedWebException = null;
        CapturedNormalException = null;
        try
        {
            if (newValue)
            {
                qcb = await app.SubscribeQuestionCategoryAsync(qcb);
            }
            else
            {
                qcb = await app.UnsubscribeQuestionCategoryAsync(qcb);                        
            }
            newValue = qcb.subscribed;
        }
        catch (WebException ex)
        {
            CapturedWebException = ExceptionDispatchInfo.Capture(ex);
        }
        catch (Exception ex)
        {
            CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
        }
        // When ProcessException returns true, qcb is still the argument if the call threw, so the
        // result is the category's status before the call. For example, a failed subscribe on an
        // unsubscribed category returns false.
        if (await ProcessException(false, true))
        {
            return qcb.subscribed;
        }

        foreach(ScrollTabBarButton tab in scrollBar.Tabs)
        {
            if (tab.BindingContext is ScrollTabBarModel model)
            {
                if(model.Id == qcb.id) model.IsVisible = qcb.listed;
            }
        }
        
        return newValue;
    }

    /// <summary>
    /// Works only on a category tab: it sets the matching checkbox to true and reads its status
    /// back. Only when that status is true does the join button give way to the post button. The
    /// returned wrapper is stored in joinGroupButton, so hiding it also hides the button.
    /// </summary>
    private View CreateJoinGroupButton()
    {
        ZALRARELButton button = new ZALRARELButton()
        {
            CornerRadius = 5,
            Text = zalrarelEvent.GetLocalizedString("question-category.join"),
            BackgroundColor = this.primaryColor,
            BorderColor = this.primaryColor,
            TextColor = Colors.White,
            StyleId = ButtonUtil.TAP_QUESTIONBOX,
            Command = new DebounceCommand(async () =>
            {
                var currentTab = scrollBar?.SelectedTab?.Text;

                if (currentTab != zalrarelEvent.GetLocalizedString("label.all") && currentTab != zalrarelEvent.GetLocalizedString("label.my") ) 
                {
                    var catId = scrollBar?.SelectedTab?.ValueId;
                    bool updated = false;
                    foreach (CheckBox cb in checkboxes)
                    {
                        // Compares the checkbox's category id with the selected tab's ValueId; the
                        // first match ends the loop.
                        if ((int)cb.Value  == catId)
                        {
                            await cb.setStatus(true);
                            updated = cb.getStatus();
                            break;
                        }
                    }

                    if (updated)
                    {
                        joinGroupButton.IsVisible = false;
                        postQuestionButton.IsVisible = userCanPostQuestions;
                    }
                }
            })
        };
        
        Microsoft.Maui.Controls.ContentView view = new Microsoft.Maui.Controls.ContentView
        {
            Padding = new Microsoft.Maui.Thickness(10, 0, 10, 10),
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            Content = button
        };

        return view;
    }

    /// <summary>
    /// Builds All first, active by default, then one tab per category in question_categories order
    /// with visibility bound to listed, then My. It assigns the scrollBar field itself.
    /// </summary>
    private View CreateTabBar(int? highlightCategoryId = null)
    {
        List<ScrollTabBarButton> tabs = new List<ScrollTabBarButton>();

        // The All and My models carry no Id; RefreshList and the buttons recognise them by their
        // localized text.
        ScrollTabBarModel allTab = new ScrollTabBarModel
        {
            Value = zalrarelEvent.GetLocalizedString("label.all"),
            IsActive = true
        };

        ScrollTabBarButton allTabButton = new ScrollTabBarButton(zalrarelEvent.SecondaryColor);

        allTabButton.SetBinding(ScrollTabBarButton.TextProperty, "Value");
        allTabButton.SetBinding(ScrollTabBarButton.IsActiveProperty, "IsActive");
        allTabButton.BindingContext = allTab;
        tabs.Add(allTabButton);

        foreach (QuestionCategory qc in zalrarelEvent.question_categories)
        {
            ScrollTabBarModel tab = new ScrollTabBarModel
            {
                Id = qc.id,
                Value = qc.label,
                IsVisible = qc.listed
            };

            // A matching category becomes active and All is turned off, so the first list shows
            // that category.
            if (highlightCategoryId.HasValue && qc.id == highlightCategoryId)
            {
                tab.IsActive = true;
                allTab.IsActive = false;
            }

            ScrollTabBarButton tabButton = new ScrollTabBarButton(zalrarelEvent.SecondaryColor);

            tabButton.SetBinding(ScrollTabBarButton.TextProperty, "Value");
            tabButton.SetBinding(ScrollTabBarButton.IsActiveProperty, "IsActive");
            tabButton.SetBinding(ScrollTabBarButton.ValueIdProperty, "Id");
            tabButton.SetBinding(Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, "IsVisible");
            tabButton.BindingContext = tab;
            tabs.Add(tabButton);
        }

        // Add My tab button
        ScrollTabBarModel myTab = new ScrollTabBarModel
        {
            Value = zalrarelEvent.GetLocalizedString("label.my")
        };

        ScrollTabBarButton myTabButton = new ScrollTabBarButton(zalrarelEvent.SecondaryColor);

        myTabButton.SetBinding(ScrollTabBarButton.TextProperty, "Value");
        myTabButton.SetBinding(ScrollTabBarButton.IsActiveProperty, "IsActive");
        myTabButton.BindingContext = myTab;
        tabs.Add(myTabButton);

        scrollBar = new ScrollTabBar();
        scrollBar.Tabs = tabs;
        // HideGroups runs on the calling thread; RefreshList runs in the background and posts its
        // own UI updates to the main thread.
        scrollBar.OnTabSelected += (object sender, EventArgs e) =>
        {
            HideGroups();
            
            _ = Task.Run(async () =>
            {
                RefreshList();
            });
        };

        return scrollBar;
    }

    /// <summary>
    /// Entry plus search and clear icons, hidden until ShowSearchBar. Pressing return (Completed)
    /// refreshes in the background, while SearchCompleted refreshes on the calling thread; both
    /// then hide the keyboard without awaiting it.
    /// </summary>
    private View CreateSearchArea()
    {
        searchTxt = new ZALRARELEntry
        {
            Placeholder = zalrarelEvent.GetLocalizedString("label.zoken"),
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.CenterAndExpand,
            ReturnButtonType = ReturnButtonType.Search,
            BorderColor = Colors.White,
            BackgroundColor = Colors.White,
            TextColor = Colors.Black,
            StyleId = ButtonUtil.SEARCH_ENTRY,
        };

        searchTxt.Completed += (object sender, EventArgs e) =>
        {
            _ = Task.Run(async () =>
            {
                RefreshList();
            });

            searchTxt.HideSoftInputAsync(CancellationToken.None);
        };

        searchTxt.SearchCompleted += (object sender, EventArgs e) =>
        {
            RefreshList();

            searchTxt.HideSoftInputAsync(CancellationToken.None);
        };

        int imgSize = PlatformHelper.OnPlatform(20, 20, 38);
        var imgRemove = new Microsoft.Maui.Controls.Image { HeightRequest = imgSize, WidthRequest = imgSize, Source = ImageSource.FromFile("clear_icon.png"), IsVisible = true, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };

        // The clear icon closes the search bar, and HideSearchBar empties the text and refreshes
        // if a filter was set.
        imgRemove.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
        {
            Command = new DebounceCommand(() =>
            {
                HideSearchBar();
            })
        });

        searchTxtLayout = new Microsoft.Maui.Controls.StackLayout { BackgroundColor = Microsoft.Maui.Graphics.Colors.White, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand, Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal, Spacing = 4, Padding=new Microsoft.Maui.Thickness(0,0,10,0), HeightRequest = 50,
            Children =
            {
                CreateSearchIcon(),
                searchTxt,
                imgRemove
            }
        };

        searchTxtLayout.IsVisible = false;
               
        return searchTxtLayout;
    }

    /// <summary>
    /// Reverses what the groups icon does when it opens the panel. The post button goes back to the
    /// user's permission, and RefreshList may later swap it for the join button on a category tab.
    /// </summary>
    private void HideGroups()
    {
        groupsScrollView.IsVisible = false;
        questionListViewLayout.IsVisible = true;
        tabGroupsIcon.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        postQuestionButton.IsVisible = userCanPostQuestions;        
        ((ColorizedImage)tabGroupsIcon.Content).Color =  AppUtil.COLOR_TEXT;

        tabSearchIcon.IsVisible = true;
    }

    /// <summary>
    /// Keeps the same bar height, shows the search field in place of the icon, and requests focus
    /// 250 ms later.
    /// </summary>
    private async Task ShowSearchBar()
    {
        tabSearchIcon.IsVisible = false;
        searchTxtLayout.IsVisible = true;
        scrollBar.HeightRequest = EventTab.MainNavigationBarSize;
        await Task.Delay(250);
        searchTxt.Focus();
    }

    /// <summary>
    /// The three platform branches run the same steps in different orders. The text is read before
    /// it is cleared, so the list is rebuilt only if a filter was active; for example, "abc" leads
    /// to an unfiltered rebuild, while empty text leaves the list as it is.
    /// </summary>
    private void HideSearchBar()
    {
        var txt = searchTxt.Text;
        
        PlatformHelper.OnPlatform(() => {
          tabSearchIcon.IsVisible = true;
          searchTxtLayout.IsVisible = false;
          scrollBar.HeightRequest = EventTab.MainNavigationBarSize;
          searchTxt.Text = String.Empty;
          searchTxt.Unfocus();
          searchTxt.HideSoftInputAsync(CancellationToken.None);
        }, () => {
          searchTxt.Unfocus();
          searchTxt.HideSoftInputAsync(CancellationToken.None);
          tabSearchIcon.IsVisible = true;
          searchTxtLayout.IsVisible = false;
          scrollBar.HeightRequest = EventTab.MainNavigationBarSize;
          searchTxt.Text = String.Empty;
        }, () => {
            tabSearchIcon.IsVisible = true;
            searchTxtLayout.IsVisible = false;
            scrollBar.HeightRequest = EventTab.MainNavigationBarSize;
            searchTxt.Text = String.Empty;
          searchTxt.Unfocus();
        });
        

        if (!String.IsNullOrEmpty(txt))
        {
            RefreshList();
        }
    }

    void StartListRefresh()
    {
        MainThread.BeginInvokeOnMainThread(() => {
            indicator.IsVisible = true;
            indicator.IsRunning = true;
        });
    }

    /// <summary>
    /// Can run on any thread; every UI change is posted to the main thread. It filters a copy of
    /// the fetched questions by tab, then by search text, builds the header and empty-state data,
    /// and hands both to the list view.
    /// </summary>
    void RefreshList()
    {
        // Returns early while the list view reports refreshing, which is why the refresh command
        // clears IsRefreshing before calling here.
        if (questionListView != null && questionListView.IsRefreshing) return;

        StartListRefresh();

        ListHeaderViewModel header = new ListHeaderViewModel(null);
        // A copy, so filtering never changes tempQuestionList, which getRestData replaces on each
        // fetch.
        List<AskedQuestion> questions = tempQuestionList.ToList();
        // Stays 0 for the All and My tabs; only a category tab sets it before it is passed to the
        // list view.
        int categoryId = 0;

        // Show post question button
        MainThread.BeginInvokeOnMainThread(() => {
            postQuestionButton.IsVisible = userCanPostQuestions;
            joinGroupButton.IsVisible = false;
        });
        
        if (scrollBar.SelectedTab != null && scrollBar.SelectedTab.Text == zalrarelEvent.GetLocalizedString("label.my"))
        {
            // My keeps questions the current user asked or has at least one answer on
            // (answers.mine > 0).
            questions = questions.Where(question =>
                (question.asker_id == app.CurrentUser.Id) || (question.answers.mine > 0)).ToList();
        }
        else if (scrollBar.SelectedTab != null && scrollBar.SelectedTab.Text != zalrarelEvent.GetLocalizedString("label.all"))
        {
            categoryId = scrollBar.SelectedTab.ValueId;
            var qc = zalrarelEvent.question_categories.Where(arg => arg.id == categoryId).FirstOrDefault();

            questions = questions.Where( question => question.category_id == categoryId ).ToList();
            
            if (qc != null)
            {
                header = new ListHeaderViewModel(qc);
                MainThread.BeginInvokeOnMainThread(() => {
                    // A subscribable category the user has not joined shows the join button and
                    // hides the post button. For example, subscribable with subscribed false gives
                    // join visible and post hidden.
                    joinGroupButton.IsVisible = qc.subscribable && !qc.subscribed;
                    postQuestionButton.IsVisible = !joinGroupButton.IsVisible && userCanPostQuestions;
                });
            }
        }
        else
        {
            // The All header has id 0, no title and the event's default explainer, or an empty
            // string when none is set.
            header = new ListHeaderViewModel(null)
            {
                id=0,
                title = null,
                description = zalrarelEvent.settings.default_question_explainer == null ? "" : zalrarelEvent.settings.default_question_explainer
            };

            // ShouldShow filtering applies only when the event has categories; otherwise every
            // question stays.
            if (zalrarelEvent.question_categories.Count > 0)
            {
                questions = questions.Where(question => question.ShouldShow(zalrarelEvent.question_categories)).ToList();
            }
        }

        // The search filter combines with the tab filter, so only questions matching both remain.
        if (!String.IsNullOrEmpty(searchTxt.Text))
        {
            questions = questions.Where(question => question.Matches(searchTxt.Text)).ToList();
        }

        // Picks the empty-state tip: for example, the My tab with posting allowed uses
        // label.tip.no-my-questions-post; other tabs also distinguish events from communities via
        // IsEvent.
        if (scrollBar.SelectedTab != null && scrollBar.SelectedTab.Text == zalrarelEvent.GetLocalizedString("label.my"))
        {
            header.empty_tip = zalrarelEvent.GetLocalizedString(userCanPostQuestions ? "label.tip.no-my-questions-post" : "label.tip.no-my-questions");
        }
        else
        {
            header.empty_tip = zalrarelEvent.GetLocalizedString(userCanPostQuestions ? (zalrarelEvent.IsEvent ? "label.tip.no-questions-post" : "label.tip.no-questions-post-community") : "label.tip.no-questions"); 
        }
        
        header.empty_image = "event_qa.png";
        header.empty_title = zalrarelEvent.GetLocalizedString("label.questions");
        header.empty_color = zalrarelEvent.SecondaryColor.Light(0.2f);
       
        // Computed after all filters, so a search with no hits also shows the empty state.
        header.is_empty = (questions.Count == 0);
        header.arrowDown = userCanPostQuestions;

        // Replaces questionList with a new list, rebuilds the view and hides the spinner in one
        // main-thread step.
        MainThread.BeginInvokeOnMainThread(() => {
            
            questionList = new List<AskedQuestion>();
            questionList.AddRange(questions);

            questionListView = eventQuestionList.GetAllEventQuestionListView(
                questionList, zalrarelEvent, categoryId, header);

            indicator.IsRunning = false;
            indicator.IsVisible = false;
        });
    }

    /// <summary>
    /// Always forces a fetch, used by pull-to-refresh and when a response is stale.
    /// </summary>
    private async Task RefreshListView()
    {
        await getRestData(true);
    }

    /// <summary>
    /// Passing true shows the retry label and button; false hides them.
    /// </summary>
    void HideRefreshTab(bool bHide)
    {
        RetriveLabel.IsVisible = bHide;
        RefreshButton.IsVisible = bHide;
    }

    /// <summary>
    /// Fetches the questions, refetches once with force if any attachment link has expired, fills
    /// in missing avatars, and tracks the newest lastUpdate. It then replaces tempQuestionList and
    /// starts a background task to rebuild the list and mark the questions read. It returns true
    /// whenever it completes; failures show the retry controls instead.
    /// </summary>
    protected async Task<bool> getRestData(bool force = false)
    {
        // The service is fetched again on every call and kept in app for the other members.
        this.app = AppSessionUtil.getEvnezaService();

        IEnumerable<AskedQuestion> eventQuestions = new List<AskedQuestion>();
        bool success = false;
        DateTime marker = DateTime.MinValue;

        CapturedNormalException = null;
        CapturedWebException = null;

        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the main thread, which is
            // why UI work here goes through MainThread.
            var res = await app.GetEventQuestionAsync(zalrarelEvent.id, force).ConfigureAwait(false);
            eventQuestions = res.Response;

            questionList = new List<AskedQuestion>();

            // Do we need to clear the cache and re-fetch?
            foreach (var q in eventQuestions)
            {
                // One expired attachment is enough for a single forced refetch of the whole list;
                // the loop stops after it.
                if (q.attachment_expires <= DateTime.Now)
                {
                    // The attachment url expires and needs to be re-fetched
                    res = await app.GetEventQuestionAsync(zalrarelEvent.id, true).ConfigureAwait(false);
                    eventQuestions = res.Response;
                    break;
                }
            }

            foreach (AskedQuestion eventQuestion in eventQuestions)
            {
                string defaultImage = "https://static.avatars.example/no_avatar.png";
                // A null or empty image URL is replaced with a fixed placeholder avatar.
                if (eventQuestion.asker.Image_url == null || eventQuestion.asker.Image_url.Equals(String.Empty))
                {
                    eventQuestion.asker.Image_url = defaultImage;
                }
                // marker ends up as the newest lastUpdate, for example 10:05 from questions
                // updated at 10:00 and 10:05; with no questions it stays DateTime.MinValue.
                if (eventQuestion.lastUpdate > marker)
                {
                    marker = eventQuestion.lastUpdate;
                }
                questionList.Add(eventQuestion);
            }

            // Update temp list
            this.tempQuestionList.Clear();
            this.tempQuestionList.AddRange(questionList);

            // Not awaited, so getRestData returns before the list is rebuilt. A stale response
            // leads to a forced fetch, which runs this method again.
            Task.Run(async () =>
            {
                RefreshList();
                success = true;
                MainThread.BeginInvokeOnMainThread(() => {
                    HideRefreshTab(false);
                });

                if (res.Stale)
                {
                    await RefreshListView();
                }
                
                try
                {
                    // Mark as read
                    await app.markQuestionsAsRead(zalrarelEvent.id, marker);
                    zalrarelEvent.UnreadQACount = 0;
                }
                catch (Exception) { }
            });
        }
        catch (WebException) {
            // A network failure shows the retry controls and stops the spinner without logging.
            MainThread.BeginInvokeOnMainThread(() => {
                HideRefreshTab(true);
                indicator.IsRunning = false;
                indicator.IsVisible = false;
            });
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(() => {
                HideRefreshTab(true);
                indicator.IsRunning = false;
                indicator.IsVisible = false;
            });
            // Other failures are also logged with the page's type name as the location.
            var options = new Dictionary<string, string>() { { "where", this.GetType().Name } };
            App.ErrorTracker.LogException(ex, true, options);
        }

        return true;
    }

 	/// <summary>
 	/// Starts loading in the background without awaiting it, so the push completes at once, then
 	/// scrolls the highlighted category's tab into view.
 	/// </summary>
 	public override async Task<bool> AfterPush() {
		// Load in background
		_ = Task.Run(async () => {
			await getRestData();
		});

		// highlight questions
		if (_highlightCategoryId != null) {
			scrollBar?.ScrollToSelectedTab();
		}
		return true;
	}
	
	/// <summary>
	/// Shows the spinner again and awaits an unforced fetch; the spinner is hidden by RefreshList
	/// or by the fetch's error handling.
	/// </summary>
	public override async Task OnRefresh() {
		ViewUtil.ShowIndicator(indicator);
		await getRestData();
	}

}
