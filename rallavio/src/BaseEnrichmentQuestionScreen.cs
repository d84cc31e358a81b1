/*
 * Builds an abstract MAUI question page: a navigation bar, a scrolling body (header image, title,
 * description, answer area), a busy indicator and a footer with skip and save buttons. The answer
 * area is then rebuilt for each question. Subclasses supply SkipQuestion and SaveAnswers, which
 * the footer buttons reach through debounced commands. Subclasses also call UpdateLayout with an
 * Enrichment, which picks a rating row, a restricted entry, option checkboxes, a free-text editor,
 * an info layout or an in-between screen from the question's answer_type. One counter label is
 * shared by the two counter properties and UpdateLayout, and the keyboard handler pads the whole
 * page while the keyboard is up.
 */
using Microsoft.Maui.Graphics;
using rallavio.Services;
using rallavio.Util;
using rallavio.Views.Components;
namespace rallavio;

/// <summary>
/// Derived pages implement SkipQuestion and SaveAnswers. The widgets below are created once in the
/// constructor and then changed in place by UpdateLayout, so settings made for one question carry
/// over to the next unless they are reset.
/// </summary>
public abstract class BaseEnrichmentQuestionScreen : ZALRARELContentPage
{
    protected StackLayout navigationLayout;
    protected ActivityIndicator indicator;
    protected Microsoft.Maui.Graphics.Color primaryColor;
    protected Layout headerImage;
    protected ScrollView scrollView;
    protected StackLayout contentViewPage;
    protected StackLayout AnswerLayout;
    protected Layout descriptionLayout;
    /// <summary>
    /// Rebuilt for each rating question. Its rate callback reads this field, so it redraws the
    /// instance that was created last.
    /// </summary>
    protected RateLayout rateView;
    /// <summary>
    /// Assigned only by the free-text branch and never cleared, so UpdateLayout also unfocuses the
    /// last editor when the next question is of another type.
    /// </summary>
    protected Editor textEntryField;
    protected Entry restrictedEntryField;
    /// <summary>
    /// Filled in the same order as the option rows are added to AnswerLayout.
    /// UpdateCheckboxBackgrounds relies on index i naming the same option in both.
    /// </summary>
    protected List<CheckBox> checkboxes;
    protected Button goButton;
    protected Button skipButton;
    protected ContentView titleLayout;
    protected StackLayout footer;
    protected Label pageTitle;
    /// <summary>
    /// Shows "index/total". It is always created, even when the navigation bar does not get it, so
    /// the counter setters and UpdateLayout can write to it.
    /// </summary>
    protected readonly Label _questionNumber;

    protected Label descriptionLabel;
    protected Label sessionLabel;
    protected Event zalrarelEvent;

    /// <summary>
    /// Backing values that both counter setters join into the label text.
    /// </summary>
    private int _numberOfQuestions;
    private string _indexQuestions;

    /// <summary>
    /// Called by the skip button's debounced command. The button is shown only for questions whose
    /// required flag is false.
    /// </summary>
    protected abstract Task SkipQuestion();

    /// <summary>
    /// Called by the save button's debounced command, which is set up both in the constructor and
    /// again for each question.
    /// </summary>
    protected abstract Task SaveAnswers();

    /// <summary>
    /// Setting either this or IndexQuestions rebuilds the text from both backing values and shows
    /// the label, so the order of the two sets does not change the final text. Setting
    /// IndexQuestions to "3" and this to 10 gives "3/10". While the index is still unset,
    /// concatenating the null index gives "/10".
    /// </summary>
    protected int NumberOfQuestions
    {
        get => _numberOfQuestions;
        set
        {
            _numberOfQuestions = value;
            _questionNumber.Text = _indexQuestions + "/" + _numberOfQuestions;
            _questionNumber.IsVisible = true;
        }
    }

    protected string IndexQuestions
    {
        get => _indexQuestions;
        set
        {
            _indexQuestions = value;
            _questionNumber.Text = _indexQuestions + "/" + _numberOfQuestions;
            _questionNumber.IsVisible = true;
        }
    }

    /// <summary>
    /// Starts as Waiting; UpdateLayout switches it to Answer.
    /// </summary>
    protected EnrichmentScreenState currentState = EnrichmentScreenState.Waiting;

    /// <summary>
    /// Builds the entire view tree; withQuestionNumber only decides whether the counter label is
    /// handed to the navigation bar.
    /// </summary>
    protected BaseEnrichmentQuestionScreen(Event ev, string title, bool withQuestionNumber = true)
    {
        zalrarelEvent = ev;
        primaryColor = ev.PrimaryColor;

        // Taps outside an input close the soft keyboard.
        HideSoftInputOnTapped = true;

        _questionNumber = new Label
        {
            Text = "", TextColor = Colors.White, Opacity = 0.8,
            FontSize = AppUtil.REDESIGN_HEADER_FONT_SIZE, FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 10, 0), IsVisible = false
        };
        
        // The platform navigation bar is hidden; the layout from NavigationUtil is placed at the
        // top of Content instead.
        NavigationPage.SetHasNavigationBar(this, false);

        if (withQuestionNumber)
            navigationLayout = new NavigationUtil().Navigate(true, primaryColor, title, _questionNumber);
        else
            navigationLayout = new NavigationUtil().Navigate(true, primaryColor, title);
        

        // Empty placeholder kept at index 0 of contentViewPage. UpdateLayout either replaces index
        // 0 with a real image or hides whatever sits there.
        headerImage = new StackLayout();
        pageTitle = new Label
        {
            TextColor = Microsoft.Maui.Graphics.Color.FromRgb(69, 68, 68),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Fill,
            MinimumHeightRequest = AppUtil.labelHeight,
            FontSize = AppUtil.REDESIGN_HEADER_FONT_SIZE,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
        };

        titleLayout = new ContentView
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 15, AppUtil.RIGHT_MARGIN_2, 0),
            Content = pageTitle
        };

        indicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            IsRunning = false,
            IsVisible = false,
        };

        sessionLabel = new Label
        {
            FontSize = AppUtil.FontSizeName,
            FontAttributes = FontAttributes.Bold,
            TextColor = AppUtil.COLOR_EXTRA_TEXT,
            Text = "",
        };

        descriptionLabel = new Label
        {
            FontSize = AppUtil.FontSizeName,
            TextColor = AppUtil.COLOR_EXTRA_TEXT,
            Text = "",
        };

        descriptionLayout = new StackLayout
        {
            Margin = (double) AppUtil.LEFT_MARGIN_1,
            Children =
            {
                sessionLabel, descriptionLabel,
            }
        };

        AnswerLayout = new StackLayout
        {
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            Padding = (double) AppUtil.LEFT_MARGIN_1,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Spacing = 5,
        };
        
        // The skip button's text and command are set again by UpdateLayout for each question.
        skipButton = new Button
        {
            Text = zalrarelEvent.GetLocalizedString("label.skip"), BackgroundColor = Colors.Transparent, FontSize = 12,
            HorizontalOptions = LayoutOptions.Start, WidthRequest = 120, 
            TextColor = Configuration.SECONDARY_BUTTON_COLOR,
            Command = new DebounceCommand(async () => await SkipQuestion())
        };

        goButton =
            new ActionButton(zalrarelEvent)
            {
                Command = new DebounceCommand(async () => await SaveAnswers())
            };

        var goButtonContentView = new ContentView
        {
            VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT), Content = goButton
        };

        // Child order matters. headerImage must stay at index 0 for UpdateLayout's RemoveAt(0),
        // and HeightItemsAboveTextBox sums everything before AnswerLayout.
        contentViewPage = new StackLayout()
        {
            Padding = new Thickness(0),
            Spacing = 0,
            Children =
            {
                headerImage,
                titleLayout,
                descriptionLayout,
                AnswerLayout
            },
            VerticalOptions = LayoutOptions.FillAndExpand
        };

        // A horizontal row with skip on the left and the save button filling the rest. The info,
        // introduction and web screens hide it.
        footer = new StackLayout
        {
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            Orientation = StackOrientation.Horizontal,
            VerticalOptions = LayoutOptions.End,
            Children =
            {
                skipButton,
                goButtonContentView
            }
        };

        // The body scrolls while the navigation bar, indicator and footer stay fixed in the outer
        // ParentStackLayout.
        scrollView = new ScrollView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Content = contentViewPage,
            IsClippedToBounds = true
        };

        // Add things in place
        Content = new ParentStackLayout
        {
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
            Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
            Orientation = StackOrientation.Vertical,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Spacing = 0,
            Children =
            {
                navigationLayout,
                scrollView,
                indicator,
                footer
            }
        };
    }

    /// <summary>
    /// KeyboardShowing is subscribed only when a keyboard notification service is registered;
    /// without one, the page padding never follows the keyboard.
    /// </summary>
    public override Task<bool> AfterAppearing()
    {
        var keyboardService = DependencyService.Get<IKeyboardNotificationService>();

        if (keyboardService != null)
        {
            keyboardService.KeyboardShowing += KeyboardShowing;
        }

        return base.AfterAppearing();
    }

    /// <summary>
    /// Moves the title and description out of whatever holds them (such as an earlier in-between
    /// screen) and back into the page at index, the title above the description.
    /// </summary>
    protected void PutBackTitleAndDescription(int index)
    {
        (titleLayout.Parent as Layout)?.Children.Remove(titleLayout);
        (descriptionLayout.Parent as Layout)?.Children.Remove(descriptionLayout);
        // Inserting the description first and then the title at the same index pushes the
        // description down by one. With index 3, the title lands at 3 and the description at 4.
        contentViewPage.Children.Insert(index, descriptionLayout);
        contentViewPage.Children.Insert(index, titleLayout);
    }

    /// <summary>
    /// Resets the shared widgets to the answer defaults, then branches on answer_type to fill
    /// AnswerLayout. When resetValue is true, any stored answer is ignored and the field starts
    /// empty.
    /// </summary>
    protected virtual void UpdateLayout(Enrichment enrichment, bool resetValue = false)
    {
        // Drops focus and the keyboard from the previous editor before the new question's widgets
        // are built.
        if (textEntryField != null)
        {
            textEntryField.Unfocus();
            textEntryField.HideSoftInputAsync(CancellationToken.None);
        }

        // Queued on the main thread so the new question starts scrolled to the top, without
        // animation.
        MainThread.BeginInvokeOnMainThread(
            async () => { await scrollView.ScrollToAsync(0, 0, false); });

        currentState = EnrichmentScreenState.Answer;

        if (enrichment?.question != null
            && !string.IsNullOrWhiteSpace(enrichment.question.image_url))
        {
            // The new image takes index 0 in place of the old header object, which is removed
            // rather than hidden.
            headerImage = HeaderUtil.setHeaderImageFromUri(enrichment.question.image_url);
            // Voeg bovenin toe
            contentViewPage.Children.RemoveAt(0);
            contentViewPage.Children.Insert(0, headerImage);
        }
        else
        {
            // Without an image URL the current header, whether the placeholder or an earlier
            // image, stays at index 0 but hidden, so the next swap still finds it there.
            headerImage.IsVisible = false;
        }

        // Restores the defaults that the introduction, info and web branches change, because these
        // widgets carry over between questions.
        goButton.IsVisible = true;
        footer.IsVisible = true;
        
        AnswerLayout.VerticalOptions = LayoutOptions.FillAndExpand;
        
        titleLayout.HorizontalOptions = LayoutOptions.StartAndExpand;
        descriptionLayout.HorizontalOptions = LayoutOptions.StartAndExpand;
        pageTitle.HorizontalTextAlignment = TextAlignment.Start;
        titleLayout.IsVisible = true;
        
        // 12 is the normal size; only the infoscreen branch enlarges these two labels.
        descriptionLabel.FontSize = 12;
        sessionLabel.FontSize = 12;

        // Als we dit op het evenement vragen, dan zit de vraag in het antwoord.
        if (enrichment?.question != null)
        {
            pageTitle.Text = enrichment.question.text;
            // The counter text takes question.index and the current NumberOfQuestions, written
            // straight to the label. IndexQuestions and the label's visibility are left as they
            // are.
            _questionNumber.Text = enrichment.question.index + "/" + NumberOfQuestions;
        }
        // Als we dit in het programma vragen, dan zit de vraag in het session stuk.


        if (enrichment?.question?.Program_item is { } session)
        {
            // With show_in_user_timezone set, the UTC start is converted to the device's local
            // time; otherwise the stored start is printed as is. A start of 14:05 and the name
            // Keynote give "14:05 Keynote".
            sessionLabel.Text = zalrarelEvent.show_in_user_timezone
                ? session.start_utc.ToLocalTime().ToString("HH:mm") + " " + session.name
                : session.start.ToString("HH:mm") + " " + session.name;
            sessionLabel.IsVisible = true;
        }
        else
        {
            sessionLabel.Text = "";
            sessionLabel.IsVisible = false;
        }

        // A null description leaves the label empty while the layout stays visible.
        descriptionLabel.Text = enrichment?.question?.description;
        descriptionLayout.IsVisible = true;

        // Label and command are recreated for each question and replace the ones set in the
        // constructor.
        goButton.Text = _save_text(enrichment);
        goButton.Command = new DebounceCommand(async () => await SaveAnswers());

        // Comparing to false hides skip when required is true and when the question is missing,
        // since a null bool? does not equal false.
        skipButton.IsVisible = enrichment?.question?.required == false;
        skipButton.Text = zalrarelEvent.GetLocalizedString("label.skip");
        skipButton.Command = new DebounceCommand(async () => await SkipQuestion());

        // Every branch starts from an empty answer area. Only the options branch changes the
        // background, and this line resets it.
        AnswerLayout.Children.Clear();
        AnswerLayout.BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;

        // Title and description may still sit inside an earlier in-between screen; put them back
        // above the answers.
        if (!contentViewPage.Children.Contains(titleLayout))
        {
            // Only titleLayout is checked; GetInbetweenScreen always moves descriptionLayout
            // together with it.
            PutBackTitleAndDescription(contentViewPage.Children.IndexOf(AnswerLayout));
        }

        if ("rating" == enrichment?.question?.answer_type)
        {
            AnswerLayout.Padding = new Thickness(AppUtil.SPACE_UNIT);
            var backgroundColor = Microsoft.Maui.Graphics.Color.FromRgba(255, 255, 255, 130);
            // Integer division shares 300 units among the rating items, so 10 items get 30 and 12
            // get 25. Below 8 items a fixed 43 is used instead, so 5 items get 43 rather than 60.
            var number = enrichment.question.max_rating;
            var spacing = 300 / number;
            if (number < 8)
            {
                spacing = 43;
            }

            rateView = new RateLayout(number, spacing)
            {
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 0,
                PrimaryColor = zalrarelEvent.PrimaryColor,
                OnRateFuncAsync = async (rating) =>
                {
                    // Redraws the chosen rating, yields, then waits 200 ms before returning true
                    // to the RateLayout.
                    rateView.DisplayRating(rating);
                    await Task.Yield();
                    await Task.Delay(200);
                    return true;
                },
            };
            if (AppUtil.IsWindows())
            {
                // The translucent white second colour is applied only on Windows.
                rateView.SecondColor = backgroundColor;
            }

            // Only the first stored answer is read. Text that isn't an integer leaves the value at
            // 0, and a value of 0 or less, or resetValue, leaves the rating blank. A stored "4"
            // calls DisplayRating(4).
            if (enrichment.answer.Count > 0)
            {
                var alreadyAnswered = 0;
                try
                {
                    alreadyAnswered = int.Parse(enrichment.answer[0]);
                }
                catch (Exception)
                {
                    // ignored
                }

                if (alreadyAnswered > 0 && !resetValue)
                {
                    rateView.DisplayRating(alreadyAnswered);
                }
            }

            AnswerLayout.Children.Add(rateView);
        }
        else if ("numeric" == enrichment?.question?.answer_type
                 || "phone" == enrichment?.question?.answer_type
                 || "email" == enrichment?.question?.answer_type)
        {
            // numeric, phone and email share one Entry; only the keyboard differs, starting from
            // Numeric.
            AnswerLayout.Padding = new Thickness(AppUtil.LEFT_MARGIN_1);
            AnswerLayout.Spacing = 5;
            Keyboard keyboard = Keyboard.Numeric;
            if (enrichment.question.answer_type == "phone")
            {
                keyboard = Keyboard.Telephone;
            }
            else if (enrichment.question.answer_type == "email")
            {
                keyboard = Keyboard.Email;
            }

            // Shows the stored answers as Answers_Comma_Formatted returns them, unless resetValue
            // empties the field.
            restrictedEntryField = new Entry
            {
                Keyboard = keyboard,
                MinimumHeightRequest = 30,
                MinimumWidthRequest = 200,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                StyleId = ButtonUtil.NUMERIC_ENTRY,
                Text = resetValue ? "" : enrichment.Answers_Comma_Formatted(),
                BackgroundColor = Colors.White,
                TextColor = Colors.Black,
            };

            // The entry is placed inside the bordered base layout from AppUtil, and that wrapper
            // is what joins AnswerLayout.
            var cborderLayout = AppUtil.GetEntryBaseLayout(restrictedEntryField);

            AnswerLayout.Children.Add(cborderLayout);
            // Focus is requested on the main thread 30 ms later, after the entry has been added
            // and this method has returned.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(30);
                restrictedEntryField.Focus();
            });
        }
        else if ("options" == enrichment?.question?.answer_type)
        {
            AnswerLayout.Padding = new Thickness(0, 1, 0, 0);
            AnswerLayout.Spacing = 1;
            AnswerLayout.BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;
            // A new list replaces any earlier one. This branch adds only option rows, so
            // checkboxes[i] matches AnswerLayout.Children[i].
            checkboxes = new List<CheckBox>();
            foreach (var answerOption in enrichment.question.options)
            {
                var box = new CheckBox
                {
                    Padding = new Thickness(AppUtil.LEFT_MARGIN_1),
                    Color = zalrarelEvent.PrimaryColor,
                    Value = answerOption.value
                };

                checkboxes.Add(box);
                // A box starts checked when its option value is among the stored answers, unless
                // resetValue is set.
                var isAnswered = !resetValue && enrichment.answer.Contains(answerOption.value);

                var checkBox = box.getCheckBox(isAnswered);
                checkBox.HeightRequest = 50;
                checkBox.WidthRequest = 50;
                checkBox.VerticalOptions = LayoutOptions.Center;

                var tLabel = LabelUtil.createLabel(
                    answerOption.label,
                    Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14),
                    Microsoft.Maui.Graphics.Color.FromRgb(87, 86, 86),
                    Colors.Transparent);
                tLabel.VerticalOptions = LayoutOptions.Center;
                tLabel.VerticalTextAlignment = TextAlignment.Center;

                // Tapping anywhere on the row toggles the box through a debounced command.
                var checkTapGesture = new TapGestureRecognizer
                {
                    Command = new DebounceCommand(async () => await box.Toggle())
                };
                
                var CheckBoxstkLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0,
                    MinimumHeightRequest = 50,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0, AppUtil.SPACE_UNIT / 2),
                    Children =
                    {
                        checkBox,
                        tLabel
                    }
                };
                CheckBoxstkLayout.GestureRecognizers.Add(checkTapGesture);

                // Runs on each toggle and returns the state the box should take. With max_options
                // 1, every other box is unchecked first, giving single choice. Otherwise a new
                // check is refused once SelectedCount reaches the limit: with a limit of 2 and two
                // boxes checked, a third returns false.
                box.OnChange = async (newValue) =>
                {
                    if (enrichment.question.max_options == 1)
                    {
                        foreach (var cb in checkboxes)
                        {
                            if (cb.Value != box.Value)
                            {
                                cb.IsChecked = false;
                            }
                        }
                    }
                    else
                    {
                        if (newValue && SelectedCount() >= enrichment.question.max_options)
                        {
                            return false;
                        }
                    }

                    UpdateCheckboxBackgrounds();
                    // This row is coloured from newValue, overriding whatever
                    // UpdateCheckboxBackgrounds just read for it.
                    CheckBoxstkLayout.BackgroundColor =
                        newValue ? AppUtil.SELECTED_OPTION_BACKGROUND : AppUtil.LIGHTER_BACKGROUND;

                    return newValue;
                };

                AnswerLayout.Children.Add(CheckBoxstkLayout);
            }

            // Colours the rows of options that were preselected from stored answers.
            UpdateCheckboxBackgrounds();
        }
        else if ("introductionscreen" == enrichment?.question?.answer_type)
        {
            // Hides footer, title and description and shows the vote-starting in-between screen.
            // GetInbetweenScreen moves the title and description into that screen.
            footer.IsVisible = false;
            titleLayout.IsVisible = false;
            descriptionLayout.IsVisible = false;
            AnswerLayout.Children.Add(GetInbetweenScreen(
                zalrarelEvent.GetLocalizedString("livevoting.title-vote-starting"),
                zalrarelEvent.GetLocalizedString("livevoting.desc-vote-starting"),
                "live_vote_horses.png"
            ));
        }
        else if ("infoscreen" == enrichment?.question?.answer_type)
        {
            // Adds no answer widget. The enlarged, centred title, session and description form the
            // content, and the empty answer area is pushed to the end.
            footer.IsVisible = false;
            descriptionLabel.FontSize = 20;
            sessionLabel.FontSize = 22;

            AnswerLayout.VerticalOptions = LayoutOptions.End;
            titleLayout.HorizontalOptions = LayoutOptions.CenterAndExpand;
            descriptionLayout.HorizontalOptions = LayoutOptions.CenterAndExpand;
            pageTitle.HorizontalTextAlignment = TextAlignment.Center;
        }
        else if ("webscreen" == enrichment?.question?.answer_type)
        {
            // Same layout as the introduction screen, with the vote-close texts.
            footer.IsVisible = false;
            titleLayout.IsVisible = false;
            descriptionLayout.IsVisible = false;
            AnswerLayout.Children.Add(GetInbetweenScreen(
                zalrarelEvent.GetLocalizedString("livevoting.title-vote-close"),
                zalrarelEvent.GetLocalizedString("livevoting.desc-vote-close"),
                "live_vote_horses.png"
            ));
        }
        else // AnwerType same as question_type
        {
            // Any other answer_type gets a multi-line editor, prefilled like the restricted entry.
            AnswerLayout.Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.LEFT_MARGIN_1, AppUtil.LEFT_MARGIN_1, 0);
            AnswerLayout.Spacing = 5;
            textEntryField = new CustomEditor()
            {
                StyleId = ButtonUtil.ENRICH_ENTRY,
                Keyboard = Keyboard.Text,
                IsKeyboardDoneButton = false,
                HeightRequest = 100,
                MinimumWidthRequest = 200,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = resetValue ? "" : enrichment.Answers_Comma_Formatted(),
                BackgroundColor = Colors.White,
                TextColor = Colors.Black,
            };

            // Framed editor view
            AnswerLayout.Children.Add(new Frame
            {
                BorderColor = Microsoft.Maui.Graphics.Color.FromRgb(200, 200, 200),
                BackgroundColor = Colors.White, Content = textEntryField, Padding = 5
            });

            // Auto-focus happens only when the display height in device-independent units exceeds
            // 760. A 2400 px display at density 3 gives 800 and focuses; 2000 px at density 3
            // gives about 667 and does not.
            if (DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density > 760)
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Task.Delay(30);
                    textEntryField.Focus();
                });
            }
        }
    }

    /// <summary>
    /// Colours the option rows by index, so AnswerLayout's children must follow the order of
    /// checkboxes; a child that isn't a View is skipped.
    /// </summary>
    protected void UpdateCheckboxBackgrounds()
    {
        for (var i = 0; i < checkboxes.Count; i++)
        {
            var val = checkboxes[i].getStatus();
            if (AnswerLayout.Children[i] is View child)
            {
                child.BackgroundColor = val
                    ? AppUtil.SELECTED_OPTION_BACKGROUND
                    : AppUtil.LIGHTER_BACKGROUND;
            }
        }
    }

    /// <summary>
    /// Counts the boxes whose getStatus is true, and OnChange compares that count with max_options.
    /// </summary>
    protected int SelectedCount()
    {
        var ret = 0;
        foreach (var box in checkboxes)
        {
            if (box.getStatus())
            {
                ret++;
            }
        }

        return ret;
    }

    /// <summary>
    /// Vote questions get the vote label; anything else, including a null question, gets the enrich
    /// label.
    /// </summary>
    protected string _save_text(Enrichment enrichment)
    {
        return enrichment?.question?.Category == EnrichmentCategory.VOTE
            ? zalrarelEvent.GetLocalizedString("label.vote.save")
            : zalrarelEvent.GetLocalizedString("label.enrich.save");
    }

    /// <summary>
    /// Sums the laid-out heights of contentViewPage's children before AnswerLayout; header 120,
    /// title 40 and description 30 give 190. If AnswerLayout is first or absent (IndexOf returns
    /// -1), the result is 0.
    /// </summary>
    protected virtual double HeightItemsAboveTextBox
    {
        get
        {
            var index = contentViewPage.Children.IndexOf(AnswerLayout);
            double sum = 0;
            for (var i = 0; i < index; i++)
            {
                sum += contentViewPage.Children[i].Height;
            }

            return sum;
        }
    }

    /// <summary>
    /// While the keyboard is shown, the whole page gets bottom padding so content sits above it;
    /// when it hides, the bottom padding goes back to 0 and AnswerLayout's top padding is restored.
    /// </summary>
    private void KeyboardShowing(object sender, KeyboardHeightEventArgs e)
    {
        if (e.Showing)
        {
            // OnPlatform picks one of e.Extra, e.Extra + 70 or 30 per platform and adds it to the
            // keyboard height; a height of 300 with the middle choice and Extra 20 gives 390.
            var keyboardHeight = e.Height + PlatformHelper.OnPlatform<double>(e.Extra, e.Extra + 70, 30);
            // The two-value Thickness sets both sides to the old left value and top and bottom to
            // 0.
            AnswerLayout.Padding = new Thickness(AnswerLayout.Padding.Left, 0);
            // Zorg er voor dat het veld zichtbaar is boven het toetsenbord
            ((Content as ParentStackLayout).Padding) =
                new Thickness(0, AppUtil.TopPaddingMainContent, 0, keyboardHeight);
        }
        else
        {
            // Puts LEFT_MARGIN_1 back on top, keeps both sides and clears the bottom.
            AnswerLayout.Padding = new Thickness(AnswerLayout.Padding.Left,
                AppUtil.LEFT_MARGIN_1, AnswerLayout.Padding.Right, 0);
            ((Content as ParentStackLayout).Padding) =
                new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0);
        }
    }

    /// <summary>
    /// Takes title and description out of the page and places them in the top row of a two-row grid
    /// over a full-size image, with a centred white card below. PutBackTitleAndDescription later
    /// moves them back. It also resets AnswerLayout's options and padding to zero.
    /// </summary>
    protected Layout GetInbetweenScreen(string title, string description, string img)
    {
        // Removing them first leaves each layout with a single parent when innerStk takes them.
        contentViewPage.Children.Remove(titleLayout);
        contentViewPage.Children.Remove(descriptionLayout);
        // Toon schermpje
        AnswerLayout.VerticalOptions = LayoutOptions.FillAndExpand;
        AnswerLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
        AnswerLayout.Padding = new Thickness(0);
        var tNext = new Label
        {
            TextColor = zalrarelEvent.PrimaryColor,
            HorizontalTextAlignment = TextAlignment.Center,
            Text = title,
            FontAttributes = FontAttributes.Bold,
            FontSize = 18
        };
        var tDescription = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 15,
            Text = description
        };
        var box = new Frame()
        {
            BackgroundColor = Colors.White,
            HasShadow = false,
            CornerRadius = 10,
            Padding = 30,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 0, 20, 0),
            Content = new StackLayout
            {
                Spacing = 25,
                Children =
                {
                    tNext,
                    new BoxView {HorizontalOptions = LayoutOptions.Center, WidthRequest = 30, HeightRequest = 3, Color = zalrarelEvent.PrimaryColor},
                    tDescription
                }
            }
        };
        var innerStk = new StackLayout()
        {
            Children =
            {
                titleLayout, descriptionLayout
            }
        };
        // HeightRequest follows App.ScreenHeight minus 44 rather than the size of the scroll view.
        var grid = new Grid()
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            IsClippedToBounds = true,
            HeightRequest = App.ScreenHeight - 44,
            RowDefinitions = new RowDefinitionCollection()
            {
                new RowDefinition()
                {
                    // The Auto row fits the title block, and the Star row gives the card the rest
                    // of the height.
                    Height = GridLength.Auto
                },
                new RowDefinition()
                {
                    Height = GridLength.Star
                }
            }
        };
        // The image starts at row 0 and spans both rows, so it lies behind the title block and the
        // card.
        grid.AddWithSpan(new Image
        {
            Source = img,
            Aspect = Aspect.AspectFill,
        }, 0, 0, 2, 1);
        // Title block in the top row and card in the bottom row, both above the image added first.
        grid.AddWithSpan(innerStk, 0, 0, 1, 1);
        grid.AddWithSpan(box, 1, 0, 1, 1);
        return grid;
    }
}
