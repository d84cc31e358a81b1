/*
 * Shows the questions of the view model's current form group as a scrolling vertical list under a
 * bound error label. Setting Questions rebuilds one QuestionView per question and chains each
 * one's focus to the next. CurrentFormGroup changes reset the list. A validation request from the
 * view model checks every view and may show the group's proceed condition error.
 */
using System.ComponentModel;
using rallavio.Models;
using rallavio.Util;
using rallavio.ViewModels;

namespace rallavio.Views.ContactRequestViews;

public class QuestionContainer : StackLayout
{
    private readonly StackLayout _questionContainer;

    private readonly FormViewModel _vm;
    private readonly FormScreen _screen;
    private readonly ScrollView _scrollView;

    List<FormQuestion> _questions;

    public QuestionContainer(FormViewModel vm, FormScreen screen)
    {
        _vm = vm;
        _screen = screen;

        // These subscriptions drive the container afterward: group changes rebuild the list, and
        // validation requests run OnNeedValidation.
        _vm.PropertyChanged += VMPropertyChanged;
        _vm.OnNeedValidation += OnNeedValidation;

        _questionContainer = new StackLayout()
        {
            Spacing = 16,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Orientation = Microsoft.Maui.Controls.StackOrientation.Vertical,
            MinimumHeightRequest = 200
        };

        _scrollView = new ScrollView()
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Content = _questionContainer
        };

        var errorLabel = new Label()
        {
            Text = MessageUtil.getValue("label.error.validation"),
            TextColor = Colors.Red,
            FontSize = 16
        };
        // The binding replaces the localized default message with ErrorLabelText, which
        // OnNeedValidation clears and sets.
        errorLabel.SetBinding(Label.TextProperty, "ErrorLabelText");

        var errorLabelContainer = new ContentView()
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = new Thickness(16, 5, 16, 5),
            IsVisible = false,
            Content = errorLabel
        };
        errorLabelContainer.SetBinding(IsVisibleProperty, "ErrorIsVisible");

        VerticalOptions = LayoutOptions.FillAndExpand;
        HorizontalOptions = LayoutOptions.FillAndExpand;
        Spacing = 6;
        Padding = new Thickness(16, 8, 16, 16);
        Children.Add(errorLabelContainer);
        Children.Add(_scrollView);
        // Questions are sorted by position, both here and for later groups set in
        // VMPropertyChanged.
        Questions = _vm.CurrentFormGroup.questions?.OrderBy(q => q.position).ToList();
    }

    void OnNeedValidation(object sender, EventArgs e)
    {
        // The text is cleared first so a message from an earlier validation does not linger.
        _vm.ErrorLabelText = "";

        bool valid = true;
        foreach (var child in _questionContainer.Children)
        {
            if (child is QuestionView view)
            {
                // Using &= rather than && calls Validated on every view even after one fails, so
                // every invalid question is checked and not just the first.
                valid &= view.Validated();
            }
        }

        // The group-level message appears only when every question passed but the group is still
        // not answered; with a null or empty label nothing is shown.
        if (valid && !_vm.CurrentFormGroup.IsAnswered && !string.IsNullOrEmpty(_vm.CurrentFormGroup.proceed_condition_error_label))
        {
            _vm.ErrorLabelText = _vm.CurrentFormGroup.proceed_condition_error_label;
        }
    }

    void VMPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FormViewModel.CurrentFormGroup))
        {
            // Prevent setting the same questions array.
            if (Questions != _vm.CurrentFormGroup.questions)
            {
                Questions = _vm.CurrentFormGroup.questions?.OrderBy(q => q.position).ToList();
            }
        }
    }

    public List<FormQuestion> Questions
    {
        get
        {
            return _questions;
        }
        set
        {
            _questions = value;
            // The scroll view is detached while its children are replaced, then added back at the
            // end, after the error label.
            Children.Remove(_scrollView);
            _questionContainer.Children.Clear();

            QuestionView previousView = null;

            // A null list yields an empty container.
            foreach (var question in value ?? new List<FormQuestion>())
            {
                var questionView = new QuestionView(_vm, question, _screen)
                {
                    OnKeyboardShown = _vm.OnKeyboardShown
                };

                if (previousView != null)
                {
                    // Links focus forward: with questions A, B and C, A moves to B and B moves to
                    // C, while C keeps no next target.
                    previousView.FocusOnNextControl = questionView.FocusOnInput;
                }

                _questionContainer.Children.Add(questionView);
                previousView = questionView;
            }

            Children.Add(_scrollView);
        }
    }
}
