/*
 * Builds the input control for one form question, picking it by control type, and writes answers
 * back into the question and the view model. The constructor starts the async layout builder
 * without awaiting it, so an options question shows a loading indicator until its options load,
 * and `_entry` stays null until then. Validated reads the control's current text or checkbox
 * state, runs the checks that set the view model's error text and borders, and stores the value on
 * the question. When the question reports valid, it replaces that question's records in the view
 * model's answer list. Option checkboxes are kept by option id so that selection limits and each
 * option's isChecked flag stay in step.
 */
using rallavio.data.model;
using rallavio.Models;
using rallavio.Util;
using rallavio.ViewModels;
using Newtonsoft.Json;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;

namespace rallavio.Views.ContactRequestViews;

public class QuestionView : ContentView
{
    private readonly FormQuestion _formQuestion;
    private readonly FormViewModel _vm;

    private View _entry;
    /// <summary>
    /// Keyed by option id and filled while option rows are built; Dictionary.Add throws if two
    /// options share an id.
    /// </summary>
    private readonly Dictionary<int, CheckBox> _checkboxes;
    /// <summary>
    /// Raised when an entry or editor completes, so the owner can move focus to the next question.
    /// </summary>
    public Action FocusOnNextControl { get; set; }
    /// <summary>
    /// Receives false when an entry or editor gains focus and true when it loses it.
    /// </summary>
    public Action<bool> OnKeyboardShown { get; set; }
   
    /// <summary>
    /// SetQuestionLayout is async void and not awaited, so layout exceptions are not seen here, and
    /// options questions finish building after the constructor returns.
    /// </summary>
    public QuestionView(FormViewModel vm, FormQuestion formQuestion, FormScreen screen)
    {
        _vm = vm;
        _checkboxes = new Dictionary<int, CheckBox>()
;
        _formQuestion = formQuestion;
        VerticalOptions = LayoutOptions.Start;
        SetQuestionLayout(formQuestion, screen);
    }
    /// <summary>
    /// Recounted on every access from the live checkbox states, so it reflects taps made since the
    /// last validation.
    /// </summary>
    public int SelectedCount => _checkboxes.Count(cb => cb.Value.getStatus());
    /// <summary>
    /// Chooses and configures the control for the question's type, wires its events, and sets
    /// visibility; only the options branch awaits.
    /// </summary>
    private async void SetQuestionLayout(FormQuestion formQuestion, FormScreen screen)
    {
        EvnezaService s = AppSessionUtil.getEvnezaService();
        // The current user's email is used only when the question has no stored value, so an
        // existing answer is never overwritten.
        if (formQuestion.type == ControlType.email && formQuestion.prefill)
        {
            //prefill: should be a trigger whether the question should be prefilled. [eg. when the contact is known, the ‘hide_when_user_known’ is true]
            if (formQuestion.Value == null || formQuestion.Value.Count == 0)
            {
                if (s?.CurrentUser != null)
                {
                    formQuestion.Value = new List<string> { s.CurrentUser?.Email };
                }
            }
        }
        
        // Seeds text-like controls with the first stored value, or with an empty string when there
        // is no answer.
        string _val = formQuestion.HasAnswer ? formQuestion.Value[0]  : "";

        switch( formQuestion.type) {
            
            case ControlType.textline:
                _entry = FormQuestionUtil.EntryControl(formQuestion.LableStar, _val, Keyboard.Default);
                break;
            case ControlType.text:
                _entry = FormQuestionUtil.EditorControl(formQuestion.LableStar, _val);
                break;
            case ControlType.phone:
                
                _entry = FormQuestionUtil.EntryControl(formQuestion.LableStar, _val, Keyboard.Telephone);
                break;
            case ControlType.numeric:
                _entry = FormQuestionUtil.EntryControl(formQuestion.LableStar,_val, Keyboard.Numeric);
                break;
            case ControlType.email:
                _entry = FormQuestionUtil.EntryControl(formQuestion.LableStar, _val, Keyboard.Email);
                /*value: when prefil is true eg when hide_when_user_known is also true and the contact is known, prefill the email with the value of the contact. otherwise its always empty.*/
                break;
            case ControlType.options:
                
                // The indicator replaces the view's content while options load, and the finished
                // layout replaces it again at the end of this method.
                ActivityIndicator loadingIndicator = new() { IsRunning = true, IsVisible = true, VerticalOptions = LayoutOptions.Start };
                try
                {
                    this.Content = loadingIndicator;
                    await _vm.LoadOptions();
                }
                catch (WebException e)
                {
                    screen.CapturedWebException = ExceptionDispatchInfo.Capture(e);
                }
                catch (Exception e)
                {
                    screen.CapturedNormalException = ExceptionDispatchInfo.Capture(e);
                }
                // Runs whether or not loading threw, so the option layout is always built
                // afterward from whatever options the question holds.
                await screen.ProcessException(throwException: false, showPopup: true);

                _entry = SetOptionLayout( _formQuestion.options);
                break;
            case ControlType.dropdown:
                // Item positions match positions in the options list, which lets the selection
                // handler map an index straight back to an option.
                Picker picker = new Picker {
                    Title = _formQuestion.label,
                    ItemsSource = _formQuestion.options.Select(o => o.label).ToList(),
                    HeightRequest = 56
                };
                // Preselects the label of the first option whose value appears among the stored
                // values, or nothing when none match.
                picker.SelectedItem = _formQuestion.options
                    .Where(o => _formQuestion.Value != null && _formQuestion.Value.Contains(o.value))
                    .Select(o => o.label).FirstOrDefault();
                
                // Writes the chosen option's value into the question at once; an index of -1,
                // meaning no selection, leaves the stored value as it is.
                picker.SelectedIndexChanged += (sender, e) => {
                    if(picker.SelectedIndex >= 0) _formQuestion.Value = new List<string> { _formQuestion.options[picker.SelectedIndex].value };};
                _entry = picker;
                break;
            case ControlType.date:
                
               DatePicker datePicker = new DatePicker { HeightRequest=50, Format = "dd-MM-yyyy"};
               // Parses the stored value as dd-MM-yyyy, the format the answer is written back in,
               // falling back to the current culture. A value that fails both leaves the picker on
               // its default date.
               if(DateTime.TryParseExact(_formQuestion.Value?.FirstOrDefault(), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime _date)
                  || DateTime.TryParse(_formQuestion.Value?.FirstOrDefault(), out _date))
                datePicker.Date = _date;

                // Stores the date as dd-MM-yyyy, the same format the parse above tries first, so
                // the value loads back on the next build.
                datePicker.DateSelected += (sender, e) =>
                {
                    _formQuestion.Value = new List<string> { datePicker.Date?.ToString("dd-MM-yyyy") };
                };
                // Handle date selection logic
                this._entry = new StackLayout { Children = {
                    new Label { Text = _formQuestion.label, FontSize = 10 },
                    datePicker
                }};
                    
                break;
            default:
                _entry = FormQuestionUtil.EditorControl(formQuestion.LableStar, _val);
                break;

        }
        // Applied after the switch, so every control type gets the same alignment, including the
        // date stack and the options stack.
        _entry.VerticalOptions = LayoutOptions.Start;
        
        // Any text change resets the border from validation red to the neutral grey; Android
        // completes through Completes and other platforms through Completed.
        if (_entry is ZALRARELEntry zalrarelEntry)
        {
            zalrarelEntry.Focused += (sender, e) => {  OnKeyboardShown?.Invoke(false); };
            zalrarelEntry.Unfocused += (sender, e) => { OnKeyboardShown?.Invoke(true); };
            zalrarelEntry.TextChanged += (sender, e) =>
            {
                zalrarelEntry.BorderColor = Color.FromArgb("#CECECE");
            };
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                zalrarelEntry.Completes += (sender, e) => { FocusOnNextControl?.Invoke(); };
            }
            else
            {
                zalrarelEntry.Completed += (sender, e) => { FocusOnNextControl?.Invoke(); };
            }
        }

        // Gets the same focus, border-reset and completion wiring as an entry, with Completed used
        // on every platform.
        if (_entry is CustomEditor editor)
        {
            editor.Focused += (sender, e) => { OnKeyboardShown?.Invoke(false); };
            editor.Unfocused += (sender, e) => { OnKeyboardShown?.Invoke(true); };
            editor.TextChanged += (sender, e) =>
            {
                editor.BorderColor = Color.FromArgb("#CECECE");
            };

            editor.Completed += (sender, e) => { FocusOnNextControl?.Invoke(); };
        }
        
        // Hidden only when a user is known and the question asks to be hidden then. The validators
        // skip the required check for hidden controls.
        _entry.IsVisible = s.CurrentUser == null || ! _formQuestion.hide_when_user_known;
        this.IsVisible = _entry.IsVisible;
        this.Content = _entry;
    }
    
    /// <summary>
    /// Does nothing while `_entry` is still null, for example while options are loading.
    /// </summary>
    public void FocusOnInput() => _entry?.Focus();

    /// <summary>
    /// Returns whether the entry's text passes the required check and the format check for its
    /// keyboard, setting the error text and the red or grey border to match.
    /// </summary>
    private bool ValidateZALRARELEntry(ZALRARELEntry zalrarelEntry)
    {

        // An empty optional field passes at once and keeps its current border.
        if (!_formQuestion.required && string.IsNullOrEmpty(zalrarelEntry.Text))
        {
            return true;
        }

        // Fails only when the field is required, empty and visible; for example, a required,
        // visible field left blank gives false here.
        bool valid = (!string.IsNullOrEmpty(zalrarelEntry.Text) || !_formQuestion.required || !zalrarelEntry.IsVisible);

        if (!valid)
        {
            _vm.ErrorLabelText = MessageUtil.getValue("label.error.validation");
        }

        // The keyboard set in the layout tells the field type apart: Email, Numeric or Telephone.
        // Each format check runs only if the earlier checks passed.
        if (valid && zalrarelEntry.Keyboard == Keyboard.Email)
        {
            valid = AppUtil.IsValidEmail(zalrarelEntry.Text);
            //functional error messages
            if (!valid)
            {
                _vm.ErrorLabelText = MessageUtil.getValue("label.input-error") + ", " + MessageUtil.getValue("message.invalid-email");
            }
        }
        
        if (valid && zalrarelEntry.Keyboard == Keyboard.Numeric)
        {
            valid = AppUtil.IsValidNumeric(zalrarelEntry.Text);
            if (!valid)
            {
                _vm.ErrorLabelText = MessageUtil.getValue("label.input-error");
            }
        }
        
        if (valid && zalrarelEntry.Keyboard == Keyboard.Telephone)
        {
            valid = AppUtil.IsValidPhoneNumber(zalrarelEntry.Text);
            //functional error messages
            if (!valid)
            {
                _vm.ErrorLabelText = MessageUtil.getValue("label.input-error") + ", " + MessageUtil.getValue("message.invalid-phone-number");
            }
        }
        zalrarelEntry.BorderColor = !valid ? Colors.Red : Color.FromArgb("#CECECE");
        return valid;
    }

    /// <summary>
    /// Fails only for a required, visible editor left empty, which turns its border red and sets
    /// the error text.
    /// </summary>
    private bool ValidateCustomEditor(CustomEditor editor)
    {
        if (_formQuestion.required && editor.IsVisible && string.IsNullOrEmpty(editor.Text))
        {
            _vm.ErrorLabelText = MessageUtil.getValue("label.error.validation");
            editor.BorderColor = Colors.Red;
            return false;
        }
        else
        {
            Color.FromArgb("#CECECE");
        }
        
        return true;
    }
    /// <summary>
    /// The bounds are inclusive: with min_options 1 and max_options 3, zero or four selections
    /// fail, and two pass.
    /// </summary>
    private bool ValidateOptions()
    {
        if (SelectedCount  < _formQuestion.min_options || SelectedCount > _formQuestion.max_options)
        {
            _vm.ErrorLabelText = MessageUtil.getValue("label.required.question");
            return false;
         }
        return true;
    }

    /// <summary>
    /// Uses the same checkbox count and the same inclusive min and max bounds as the options check.
    /// </summary>
    private bool ValidateRating()
    {
        if (SelectedCount < _formQuestion.min_options || SelectedCount > _formQuestion.max_options)
        {
            _vm.ErrorLabelText = MessageUtil.getValue("label.required.question");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Blank or whitespace text gives an empty list, and any other text gives a single trimmed
    /// item, so "  abc " becomes ["abc"].
    /// </summary>
    private  List<string> EntryValueToList( string val)
    {
        List<string> _tmp = new List<string>();
        if(!string.IsNullOrWhiteSpace(val)) _tmp.Add(val.Trim());        
        return _tmp;
    }
    /// <summary>
    /// The branches test the control's runtime type first and the question type after. Dropdown and
    /// date controls match none of them and keep the value their handlers already wrote. The result
    /// comes from the question's own IsValid; the validators' return values are not used, and they
    /// only set error text and borders.
    /// </summary>
    public bool Validated()
    {
        #region VALIDATIONS
        if (_entry as ZALRARELEntry is ZALRARELEntry tmp_ent)
        {
            ValidateZALRARELEntry(tmp_ent);
            _formQuestion.Value = EntryValueToList(tmp_ent.Text);
        }
        else if (_entry as CustomEditor is CustomEditor tmp_edt)
        {
            ValidateCustomEditor(tmp_edt);
            _formQuestion.Value = EntryValueToList(tmp_edt.Text);
        }
        else if (_formQuestion.type == ControlType.options)
        {
            ValidateOptions();
            // Each checked box contributes its option value, in the dictionary's enumeration
            // order.
            var _tmp = _checkboxes.Where(i => i.Value.getStatus())
                            .Select(i => (string)i.Value.Value).ToList();
            _formQuestion.Value = _tmp;
        }
        else if(_formQuestion.type == ControlType.rating)
        {
            ValidateRating();
            _formQuestion.Value = null;
        }
            #endregion
        //if no errors
        if (_formQuestion.IsValid)
        {
            // Removing first keeps one set of records per question across repeated validations;
            // each value becomes its own record, so two selected options give two records.
            _vm.FormAnswersList.RemoveAll(a => a.formquestion_id == _formQuestion.id);
            _formQuestion.Value.ForEach(val => _vm.FormAnswersList.Add(new FormAnswerQuestionModel { formquestion_id = _formQuestion.id, value = val, form_id = _vm.FormId, formanswer_id = _vm.FormAnswerId , controlType = _formQuestion.type}));
                }
        return _formQuestion.IsValid;
    }
    /// <summary>
    /// Returns the option with the highest question id its conditions refer to, or null with the id
    /// of the first "equals" condition that fails. An option without a condition gives (option,
    /// -1). Invalid condition JSON throws from the deserializer.
    /// </summary>
    private Tuple<FormQuestionOption,int> EnabledOption( FormQuestionOption option)
    {
        if(string.IsNullOrEmpty(option.enable_condition)) return Tuple.Create<FormQuestionOption,int>(option,-1);
        int calledBy = -1;
                
        var _conditions = JsonConvert.DeserializeObject<List<EnabledCondition>>(option.enable_condition);
        foreach (var condition in _conditions)
        {
            // Only the first recorded answer for the referenced question is compared, so for a
            // multi-value answer the other values do not count.
            string val = _vm.FormAnswersList.FirstOrDefault(a => a.formquestion_id == condition.formquestion_id)?.value;
            calledBy = Math.Max(calledBy, condition.formquestion_id);
            // Only the "equals" operator can hide an option; conditions with any other operator
            // never fail here. Example: if the condition lists question 12 with the values ["yes"]
            // and the answer for 12 is "no", the result is (null, 12).
            if(condition._operator == "equals" && ! condition.values.Contains(val) )
            {
                return Tuple.Create<FormQuestionOption, int>(null, condition.formquestion_id);
            }
        }
        return Tuple.Create<FormQuestionOption, int>(option, calledBy);
    }
    /// <summary>
    /// Adds a row for each enabled option. If none are shown, it adds explanatory labels instead:
    /// one for the highest question id the options referred to, and one for each id in depends_on.
    /// </summary>
    private StackLayout SetOptionLayout(List<FormQuestionOption> options)
    {
        StackLayout stack = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand , Spacing = 7};
        int calledBy = -1;
        if (options?.Count > 0)
        {
            //options visability depends on enable_condition is met. Unconditional options are visible by default.
            foreach (var option in options)
            {
                var _tmp =  EnabledOption(option);
                // Tracks the highest id from passing and failing conditions alike, and that id
                // decides which question the message names.
                calledBy = Math.Max(calledBy, _tmp.Item2);
                if (_tmp.Item1 != null)
                {
                    stack.Children.Add(SetQuestionOptionLayout(_tmp.Item1));
                }
            }
        }
        if(stack.Children.Count <1 )
        {
            if(calledBy > -1)
            {
                var calledByQuestion = _vm.FindQuestionById(calledBy);
                // The message names the referenced question's starred label, or uses an empty name
                // when the view model cannot find the question.
                stack.Children.Add(new Label { VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, Text = string.Format(MessageUtil.getValue("msg.message.error.options"),  calledByQuestion == null ? "" : calledByQuestion.LableStar)
                });
            }
            if (_formQuestion.depends_on != null)
            {
                foreach (var item in _formQuestion.depends_on)
                {
                    var calledByQuestion = _vm.FindQuestionById(item);
                    stack.Children.Add(new Label { VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, Text = string.Format(MessageUtil.getValue("msg.message.error.options"), calledByQuestion == null ? "" : calledByQuestion.LableStar)
                    });
                }
            }  
        }
           return stack;    
    }

    /// <summary>
    /// Registers the checkbox under the option id before the row is shown. The checkbox's Value
    /// carries the option value that Validated turns into answers, and its initial state comes from
    /// the option's isChecked.
    /// </summary>
    private CustomStackLayout SetQuestionOptionLayout( FormQuestionOption formQuestionOption)
    {
        var customLayout = new CustomStackLayout { BorderColor = Color.FromArgb("#CECECE"), BorderWidth = 1, CornerRadius = 11,MinimumHeightRequest=49, HasBorder = true ,Orientation = StackOrientation.Horizontal};
        var checkbox = new CheckBox { Color = _vm.FormColor };
        _checkboxes.Add(formQuestionOption.id, checkbox);
        checkbox.Value = formQuestionOption.value;
        var _checkbox = checkbox.getCheckBox(formQuestionOption.isChecked);
        var label = new Label {Text = formQuestionOption.label, TextColor = Color.FromArgb("#939393"), FontSize = 16 };
        var labelstack = new StackLayout { Children = { label }, Spacing = 2, Margin = new Thickness(0,0,0,0), TranslationX = -15 };

        customLayout.Children.Add(_checkbox);
        customLayout.Children.Add(labelstack);

        // A row with a single label line has no border and centers its text; a second line keeps
        // the border and stacks beneath the first.
        if (string.IsNullOrEmpty( formQuestionOption.label_line_2))
        {
            //Hide border in case no description.
            customLayout.HasBorder = false;
            labelstack.VerticalOptions = LayoutOptions.Center;
        }
        else
        {
            var label2 = new Label { Text = formQuestionOption.label_line_2, TextColor = Color.FromArgb("#939393"), FontSize = 13 };
            labelstack.Children.Add(label2);
        }

        checkbox.OnChange = async newValue => CheckBoxStatusChanged(newValue, checkbox);
        TapGestureRecognizer tapGestureRecognizer = new();
        // A tap anywhere on the row requests the opposite of the box's current state and follows
        // the same limit rules as the checkbox's own change.
        tapGestureRecognizer.Tapped += (sender, e) => { CheckBoxStatusChanged(!checkbox.getStatus(), checkbox); };
        customLayout.GestureRecognizers.Add(tapGestureRecognizer);
        return customLayout;
    }
    /// <summary>
    /// Returns the state the box ends in. With max_options 1, the boxes act like radio buttons:
    /// boxes sharing the changed box's option value get the new state, and all others are cleared,
    /// both on screen and in the options list.
    /// </summary>
    private bool CheckBoxStatusChanged(bool newValue, CheckBox checkBox)
    {
        if (_formQuestion.max_options == 1)
        {
            foreach (var _cb in _checkboxes)
            {
                _cb.Value.IsChecked = (_cb.Value.Value == checkBox.Value) ? newValue : false;
               var  o = _formQuestion.options.FirstOrDefault(o => o.id == _cb.Key);
                if (o != null) o.isChecked = (_cb.Value.Value == checkBox.Value) ? newValue : false;
            }
        }
        else if(newValue && SelectedCount >= _formQuestion.max_options)
        {
            return ! newValue;
        }
        checkBox.IsChecked = newValue;
        // Finds the option through the dictionary key of this exact checkbox instance, so the
        // option's isChecked follows the box's new state.
        var i = _formQuestion.options.FirstOrDefault(o => o.id == _checkboxes.FirstOrDefault(c => c.Value == checkBox).Key);
        if(i != null) i.isChecked = newValue;
        return newValue;
    }


}
