/*
 * Screen for posting a new question to zalrarelEvent or editing an existing one, built on
 * BaseQuestionScreen's text box, attachments and indicator. For a new question in an event with
 * categories, the constructor builds a category tab bar, a groups icon and a hidden list of groups
 * the user can subscribe to, and inserts them into _contentStack above an optional explainer
 * label. _previousSelectedCategoryId is the state these parts share. CreateTabBar reads it, and
 * CreateTabBar and SetExplainerText write it. SetExplainerText also sets the photo and video
 * upload flags. Post takes the category from the selected tab, uploads files, then creates or
 * edits the question. Delete removes it and returns to EventQuestionScreen.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using ZXing.Net.Maui;
using rallavio.camera.services;
using Path = Microsoft.Maui.Controls.Shapes.Path;
using rallavio.Util;

namespace rallavio.Views;

public class AddOrEditQuestionScreen : BaseQuestionScreen
{
    private ScrollTabBar _tabBar;
    private int _previousSelectedCategoryId;
    private ContentView tabGroupsIcon;
    private StackLayout groupsOptions;
    protected AskedQuestion _askedQuestion;

    public AddOrEditQuestionScreen(Event ev, int previousSelectedCategory = 0,AskedQuestion askedQuestion = null) : base(ev, askedQuestion == null ? ev.GetLocalizedString("label.post.quest") : ev.GetLocalizedString("label.questions"))
    {
        // Inserts start after the first child of _contentStack. Each insert increments index, so
        // the tab row, groups list and explainer end up in that order.
        int index = 1;

        _askedQuestion = askedQuestion;
        _previousSelectedCategoryId = previousSelectedCategory;
        if (_askedQuestion != null)
        {
            // An existing question can be deleted only while it has no answers. Its own category
            // replaces the one passed in.
            _questionDelete.IsVisible = askedQuestion.answers.count == 0;
            _previousSelectedCategoryId = _askedQuestion.category_id;

            foreach (var item in askedQuestion.attachments)
            {
                // Attachments with a blank uid are skipped completely. The others go into
                // GuidResults and are shown as rebuilt MediaFile thumbnails.
                if (!string.IsNullOrWhiteSpace(item.uid))
                {
                    GuidResults.Add(item.uid);

                    var type = MimeType.Unknown;
                    if(item.mimetype?.Contains("video") ?? false)
                    {
                        type = MimeType.Video;                        
                    } 
                    else if (item.mimetype?.Contains("image") ?? false)
                    {
                        type = MimeType.Photo;
                    }

                    var fakeMedia = new MediaFile(item.full_url, () => null);
                    fakeMedia.uid = item.uid;
                    fakeMedia.MediaUrl = item.media_url;
                    fakeMedia.MimeType = type;
                    fakeMedia.status = item.status;
                    Addpath.Add(fakeMedia);
                    DrawThumbView(fakeMedia);
                }
            }
        }

        _TxtBox.Text = askedQuestion?.content;

        // Add Explainer Label
        var explainerTextLabel = new Label { Text = zalrarelEvent.GetLocalizedString("message.startnetworking.quests"), FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_TEXT };

        // Add Tabbar
        if (askedQuestion == null && zalrarelEvent.question_categories.Count > 0)
        {
            // The tab bar and the groups list are built only for new questions when the event has
            // categories. When it has no categories, _tabBar, groupsOptions and tabGroupsIcon stay
            // null.
            _tabBar = CreateTabBar();

            // Switching tabs updates the explainer text and the upload flags for that category,
            // and closes the groups list.
            _tabBar.OnTabSelected += (obj, args) =>
            {
                int catid = _tabBar.SelectedTab.ValueId;
                SetExplainerText(catid, explainerTextLabel);
                HideGroups();

            };

            // Add Groups Icon
            tabGroupsIcon = EventQuestionScreen.CreateGroupsIcon();
            tabGroupsIcon.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            // Toggles the groups list. Opening it highlights the icon in the secondary color with
            // a white image. Closing it goes through HideGroups. groupsOptions is assigned further
            // down, before the constructor returns.
            tapGestureRecognizer.Command = new DebounceCommand(() =>
            {
                bool visibility = !groupsOptions.IsVisible;
                if (visibility)
                {
                    tabGroupsIcon.BackgroundColor = zalrarelEvent.SecondaryColor;
                    (tabGroupsIcon.Content as ColorizedImage).Color = Colors.White;
                    groupsOptions.IsVisible = visibility;
                }
                else
                {
                    HideGroups();
                }
            });
            tabGroupsIcon.GestureRecognizers.Add(tapGestureRecognizer);

            // The tab bar fills the remaining width in a star column. The icon sits in an
            // auto-sized column, and the row height is fixed to EventTab.MainNavigationBarSize.
            var gridContainerForIconAndTabs = new Grid()
            {
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = GridLength.Auto },
                    },
                RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(EventTab.MainNavigationBarSize)}
                    }
            };

            gridContainerForIconAndTabs.Add(_tabBar, 0, 0);
            gridContainerForIconAndTabs.Add(tabGroupsIcon, 1, 0);

            _contentStack.Children.Insert(index, gridContainerForIconAndTabs);
            index += 1;

            // Add Groups List
            groupsOptions = new StackLayout()
            {
                Spacing = 1,
                Padding = new Thickness(0, 1),
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                VerticalOptions = LayoutOptions.Start
            };

            // Only groups that are subscribable and not yet subscribed get a checkbox row.
            var subscribableNotSubscribedGroups = zalrarelEvent.question_categories.Where(arg => arg.subscribable == true && arg.subscribed == false).ToList();

            foreach (var cat in subscribableNotSubscribedGroups)
            {

                var checkbox = new CheckBox
                {
                    Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                    Color = zalrarelEvent.PrimaryColor,
                    Value = cat.id
                };

                // Because of the filter above, cat.subscribed is false for every row built here.
                var checkboxView = checkbox.getCheckBox(cat.subscribed);
                checkboxView.HeightRequest = 50;
                checkboxView.WidthRequest = 50;
                checkboxView.VerticalOptions = LayoutOptions.Center;

                // Group Title
                var labelTitle = LabelUtil.createLabel(cat.label, Font.SystemFontOfSize(AppUtil.FontSizeName), zalrarelEvent.SecondaryColor, Colors.Transparent);
                labelTitle.FontAttributes = FontAttributes.Bold;
                labelTitle.VerticalOptions = LayoutOptions.Center;
                labelTitle.VerticalTextAlignment = TextAlignment.Center;

                var CheckBoxstkLayout = new StackLayout
                {
                    BindingContext = cat,
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Colors.White,
                    Spacing = 0,
                    MinimumHeightRequest = 50,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0, AppUtil.SPACE_UNIT / 2, AppUtil.SPACE_UNIT, AppUtil.SPACE_UNIT / 2)
                };

                CheckBoxstkLayout.Children.Add(checkboxView);
                CheckBoxstkLayout.Children.Add(new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        labelTitle,
                        new Label { Text= cat.title,  FontSize= AppUtil.FontSizeName, TextColor = zalrarelEvent.SecondaryColor },
                        new Label { Text= cat.description,  FontSize = AppUtil.FontSizeDetails, TextColor = AppUtil.COLOR_EXTRA_TEXT }
                    }
                });

                // Unchecking returns true at once and does not call the server. Checking asks the
                // server to subscribe, and the category it returns replaces the bound one.
                // newValue then follows the server's subscribed flag.
                checkbox.OnChange = async (newValue) =>
                {
                    if (!newValue)
                    {
                        return true;
                    }
                    // The category comes from the row's BindingContext, which was set to cat when
                    // the row was built.
                    var qcb = (QuestionCategory)CheckBoxstkLayout.BindingContext;

                    CapturedWebException = null;
                    CapturedNormalException = null;
                    try
                    {
                        qcb = await _app.SubscribeQuestionCategoryAsync(qcb);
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
                    // When ProcessException reports a handled failure, the handler returns the
                    // subscribed flag of qcb. If the call threw, qcb is still the original bound
                    // category.
                    if (await ProcessException(false, true))
                    {
                        return qcb.subscribed;
                    }

                    // On success every tab is deactivated. The tab of the newly subscribed
                    // category is then shown according to its listed flag, made active, and used
                    // for the explainer text and upload flags.
                    foreach (ScrollTabBarButton questionTab in _tabBar.Tabs)
                    {
                        var ctx = questionTab.BindingContext as ScrollTabBarModel;
                        ctx.IsActive = false;
                        if (ctx != null && ctx.Id == qcb.id)
                        {
                            ctx.IsVisible = qcb.listed;
                            ctx.IsActive = true;

                            SetExplainerText(ctx.Id, explainerTextLabel);
                        }
                    }

                    HideGroups();

                    return newValue;

                };

                groupsOptions.Children.Add(CheckBoxstkLayout);
            }

            _contentStack.Children.Insert(index, groupsOptions);
            index += 1;

            // Hide List
            HideGroups();
        }

        // Runs after CreateTabBar, so the first-tab fallback chosen there also sets the explainer
        // text and the upload flags.
        SetExplainerText(_previousSelectedCategoryId, explainerTextLabel);

        // For new questions the explainer is shown in two cases: while the "explainerTextLabel"
        // preference is still true (OnAppearing clears it), or when the text is a category
        // description rather than the generic message.
        if (_askedQuestion == null && (Preferences.Get("explainerTextLabel", true) || explainerTextLabel.Text != zalrarelEvent.GetLocalizedString("message.startnetworking.quests")))
        {
            // White background when the event has categories, so the explainer sits on the same
            // background as the tab row, and transparent otherwise.
            _contentStack.Children.Insert(index, new ContentView { 
                BackgroundColor = zalrarelEvent.question_categories.Count>0 ? Colors.White : Colors.Transparent, 
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT),
                Content = explainerTextLabel
            });
            index += 1;
        }
    }

    /// <summary>
    /// Records catId as the current selection. The explainer becomes the description of the
    /// matching category when that description is not blank, and otherwise stays the generic
    /// message. For example, catId 7 with an empty description keeps the generic text but still
    /// takes category 7's upload flags.
    /// </summary>
    private void SetExplainerText(int catId, Label explainerTextLabel)
    {
        _previousSelectedCategoryId = catId;

        string explainer = zalrarelEvent.GetLocalizedString("message.startnetworking.quests");
        if(catId > 0)
        {
            foreach (QuestionCategory cat in zalrarelEvent.question_categories)
            {
                if (cat.id == catId && !string.IsNullOrWhiteSpace(cat.description))
                {
                    explainer = cat.description;
                    break;
                }
            }
        }

        // Category 0 uses the event-wide upload flags. An id that matches no category leaves both
        // flags unchanged.
        if (_previousSelectedCategoryId == 0)
        {
            IsPhotoUpload = zalrarelEvent.questions_enable_photo_upload;
            IsVideoUpload = zalrarelEvent.questions_enable_video_upload;
        }
        else
        {
            for(int n = 0; n < zalrarelEvent.question_categories.Count; n++)
            {
                if (zalrarelEvent.question_categories[n].id == _previousSelectedCategoryId)
                {
                    IsPhotoUpload = zalrarelEvent.question_categories[n].questions_enable_photo_upload;
                    IsVideoUpload = zalrarelEvent.question_categories[n].questions_enable_video_upload;
                    break;
                }
            }
        }

        if (explainerTextLabel != null)
        {
            explainerTextLabel.Text = explainer;
        }
    }

    public override async Task Post(bool goBack = false)
    {
        bool isNewQuestion = false;

        // A question with id 0 is also treated as new. An object built by an earlier failed
        // attempt that never got an id is rebuilt here.
        if (_askedQuestion == null || _askedQuestion?.id == 0)
        {
            _askedQuestion = new AskedQuestion
            {
                event_id = zalrarelEvent.id,
                asker_id = _app.CurrentUser.Id,
                content = _TxtBox.Text,
                anonymous = false
            };
            isNewQuestion = true;
        }
        else
        {
            _askedQuestion.content = _TxtBox.Text;
        }


        // With a tab bar, the selected tab's model sets both the category name and the id. Without
        // one, an edited question keeps its stored category.
        if (_tabBar != null && _tabBar.SelectedTab != null)
        {
            ScrollTabBarModel vm = (ScrollTabBarModel)_tabBar.SelectedTab.BindingContext;
            _askedQuestion.category = vm.Value;
            _askedQuestion.category_id = vm.Id;
        }

        try
        {
            bool uploaded = await UploadFiles();
            if (!uploaded)
            {
                return;
            }
            _indicator.IsRunning = true;
            _indicator.IsVisible = true;
            if (isNewQuestion)
            {
                // A non-null result from PostEventQuestionAsync counts as success.
                uploaded = await _app.PostEventQuestionAsync(_askedQuestion, GuidResults) != null;
            }
            else
            {
                uploaded = await _app.EditQuestionAsync(zalrarelEvent.id, _askedQuestion.id, _askedQuestion.content, GuidResults);
            }

            if (uploaded)
            {
                MarkToBeRefreshed<EventQuestionScreen>();
                if (GuidResults?.Count > 0)
                {
                    await DisplayAlert(
                    zalrarelEvent.GetLocalizedString("videoupload.title"),
                    zalrarelEvent.GetLocalizedString("videoupload.msg"),
                    "OK");

                    // Every thumbnail whose uid was sent, including attachments loaded in the
                    // constructor, is marked as uploading.
                    foreach (var media in Addpath)
                    {
                        if (GuidResults.Contains(media.uid))
                        {
                            media.status = "uploading";
                        }
                    }
                }
                if (goBack)
                {
                    if (await App.PopTo<EventQuestionScreen>() == null)
                    {
                        await App.PopAsync();
                    }
                }
            }

        }
        catch (WebException)
        {
            await DisplayAlert(
                zalrarelEvent.GetLocalizedString("label.error"),
                zalrarelEvent.GetLocalizedString("message.networkerror"),
                zalrarelEvent.GetLocalizedString("label.ok")
            );
            return;
        }
        catch (Exception ex)
        {

            await DisplayAlert(
                zalrarelEvent.GetLocalizedString("label.error"),
                zalrarelEvent.GetLocalizedString("message.unknownerror"),
                zalrarelEvent.GetLocalizedString("label.ok")
            );
            var dictionary = new Dictionary<string, string>
            {
                { "where", this.GetType().Name }
            };
            App.ErrorTracker.LogException(ex, true, dictionary);
            return;
        }
        finally
        {
            // Runs on every exit, including the early return when UploadFiles fails, so the
            // indicator is always hidden.
            _indicator.IsRunning = false;
            _indicator.IsVisible = false;
        }

    }

    public override async Task Delete()
    {
        // isDeleting blocks a second delete while one is running. There is nothing to delete for a
        // question that was never loaded.
        if (isDeleting || _askedQuestion == null)
        {
            return;
        }
        isDeleting = true;

        try
        {
            await _app.DeleteQuestionAsync(_askedQuestion.event_id, _askedQuestion.id);
            MarkToBeRefreshed<EventQuestionScreen>();
            await this.PopUntil<EventQuestionScreen>();
        }
        catch (Exception ex)
        {
            CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            await ProcessException(false, true);
        }
        finally
        {
            isDeleting = false;
        }
    }

    /// <summary>
    /// Builds one tab for each category. When QADefaultCategoryEnabled is set, a "general" tab
    /// comes first. That tab has no Id or visibility binding and is active when the previous
    /// category is 0. Each category tab is active when its id matches and visible when it is
    /// listed. The result is stored in _tabBar as well as returned.
    /// </summary>
    private ScrollTabBar CreateTabBar()
    {
        bool activeTabFound = false;
        List<ScrollTabBarButton> subtabs = new List<ScrollTabBarButton>();

        if (zalrarelEvent.QADefaultCategoryEnabled)
        {

            // Default Cat, in order to be able to select no category
            var defaultCatModel = new ScrollTabBarModel()
            {
                Value = zalrarelEvent.GetLocalizedString("label.general"),
                IsActive = _previousSelectedCategoryId == 0
            };
            activeTabFound = defaultCatModel.IsActive;

            var defaultCatSubtab = new ScrollTabBarButton(zalrarelEvent.SecondaryColor)
            {
                BindingContext = defaultCatModel
            };

            // Bind to model
            defaultCatSubtab.SetBinding(ScrollTabBarButton.TextProperty, "Value");
            defaultCatSubtab.SetBinding(ScrollTabBarButton.IsActiveProperty, "IsActive");
            defaultCatSubtab.SetBinding(ScrollTabBarButton.ValueIdProperty, "Id");
            subtabs.Add(defaultCatSubtab);
        }

        foreach (var qCat in zalrarelEvent.question_categories)
        {
            var model = new ScrollTabBarModel()
            {
                Id = qCat.id,
                Value = qCat.label,
                IsActive = qCat.id == _previousSelectedCategoryId,
                IsVisible = qCat.listed
            };
            activeTabFound |= model.IsActive;

            var subtab = new ScrollTabBarButton(zalrarelEvent.SecondaryColor)
            {
                BindingContext = model
            };

            subtab.SetBinding(ScrollTabBarButton.TextProperty, "Value");
            subtab.SetBinding(ScrollTabBarButton.IsActiveProperty, "IsActive");
            subtab.SetBinding(ScrollTabBarButton.ValueIdProperty, "Id");
            subtab.SetBinding(ScrollTabBarButton.IsVisibleProperty, "IsVisible");
            subtabs.Add(subtab);
        }

        // Without a default tab, when no category matches, the first tab becomes active and its id
        // becomes the selection. For example, with categories 4 and 7 and a previous id of 0, tab
        // 4 is activated and _previousSelectedCategoryId becomes 4.
        if (!zalrarelEvent.QADefaultCategoryEnabled && subtabs.Count > 0 && !activeTabFound)
        {
            (subtabs[0].BindingContext as ScrollTabBarModel).IsActive = true;
            _previousSelectedCategoryId = (subtabs[0].BindingContext as ScrollTabBarModel).Id;

        }

        _tabBar = new ScrollTabBar()
        {
            Tabs = subtabs
        };
        return _tabBar;
    }

    /// <summary>
    /// Needs groupsOptions and tabGroupsIcon to exist, so it is only reached from code built in the
    /// tab bar branch.
    /// </summary>
    protected void HideGroups()
    {
        groupsOptions.IsVisible = false;
        tabGroupsIcon.BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR;
        (tabGroupsIcon.Content as ColorizedImage).Color = AppUtil.COLOR_TEXT;

        // The icon shows only while some group is subscribable, not yet subscribed, and has a
        // visibility other than VISIBILITY_ALWAYS.
        var nonSubscribedGruops = zalrarelEvent.question_categories.Count(arg => arg.subscribable == true && arg.subscribed == false && arg.visibility != QuestionCategory.VISIBILITY_ALWAYS);
        tabGroupsIcon.IsVisible = nonSubscribedGruops > 0;

    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (_tabBar != null)
        {
            _tabBar.ScrollToSelectedTab();
        }

        // After the first appearance the generic explainer is no longer inserted on new question
        // screens. Category descriptions are still shown.
        Preferences.Set("explainerTextLabel", false);
    }

    public override Task<bool> AfterAppearing()
    {
        // Scrolls the selected tab into view again before the base class's AfterAppearing runs.
        if (_tabBar != null)
        {
            _tabBar.ScrollToSelectedTab();
        }

        return base.AfterAppearing();
    }
}
