/*
 * Drives a paged form: Form holds groups, each a page of questions, and _currentFormIndex picks
 * the page shown. A caller loads the form through GetFormGroups, then AfterPush renumbers the
 * pages, fills default button labels, restores earlier answers from FormAnswersList and jumps to
 * the first unanswered page. Next, Back and Go2Form raise OnNeedValidation so subscribers can
 * check the current page, save the shared FormAnswersList through SubmitQuestion, move the index
 * and call CurrentFormChanged. Moving past the last page queues the full answer upload and
 * replaces the page with a thank-you page.
 */
using rallavio.Models;
using rallavio.data.model;
using rallavio.Util;
using rallavio.Services;
using rallavio.Views;

namespace rallavio.ViewModels;

public class FormViewModel : BindableBase
{
    public Event ZALRARELEvent { get; protected set; }
    public List<FormAnswerQuestionModel> FormAnswersList { get; protected set; }
    private int _currentFormIndex;
    public int FormId { get; protected set; }
    private Form _form;
    private string _errorLabelText;

    public bool ShowHeader
    {
        get;set;
    } = true;

    /// <summary>
    /// Setting a non-null form also overrides FormColor with its button_color when that is
    /// non-empty; a value FromArgb cannot parse is swallowed and the earlier color stays.
    /// </summary>
    public Form Form { 
        get
        {
            return _form;
        }
        protected set
        {
            _form = value;
            if(_form != null)
            {
                try
                {
                    string colorHex = Form?.button_color;
                    if (!String.IsNullOrEmpty(colorHex))
                    {
                        FormColor = Microsoft.Maui.Graphics.Color.FromArgb(colorHex);
                    }
                }
                catch { }
            }
        }
    }
    public string FormAnswerId { get; protected set; }

    /// <summary>
    /// FormColor is taken from the event before Form is assigned, so a valid button_color on a
    /// passed-in form wins. A null answer list becomes an empty one, so the searches in LoadOptions
    /// never meet null.
    /// </summary>
    public FormViewModel(Event zalrarelEvent, int form_id, string formAnswerId, Form form = null, List<FormAnswerQuestionModel> formAnswersList = null)
    {
        FormColor = zalrarelEvent.PrimaryColor;
        ZALRARELEvent = zalrarelEvent;
        FormAnswersList = formAnswersList != null ? formAnswersList : new ();
        Form = form;
        FormAnswerId = formAnswerId;
        FormId = form_id;
        _currentFormIndex = 0;
    }

    public Microsoft.Maui.Graphics.Color FormColor { get; protected set; }

    /// <summary>
    /// Throws if Form is null or the index is outside groups; NextButtonClicked avoids reading it
    /// once the index passes the last page.
    /// </summary>
    public FormGroup CurrentFormGroup
    {
        get
        {
            return Form.groups[_currentFormIndex];
        }
    }

    public bool ErrorIsVisible
    {
        get
        {
            return !string.IsNullOrEmpty(_errorLabelText);
        }
    }

    /// <summary>
    /// Index of the first group whose IsAnswered is false. When every group is answered it falls
    /// back to the last index, e.g. three answered groups give 2, and a form with no groups gives
    /// -1.
    /// </summary>
    public int FirstUnansweredIndex
    {
        get
        {
            if(Form.groups.FindIndex((FormGroup g) => !g.IsAnswered) >= 0)
            {
                return Form.groups.FindIndex((FormGroup g) => !g.IsAnswered);
            }
            else
            {
                return Form.groups.Count - 1;   
            }
        }
    }
    /// <summary>
    /// Saves the current page if it is answered, then jumps to fg. For example, with groups 0 and 1
    /// answered, group 2 unanswered and page 0 showing, tapping group 2 jumps straight there. A tap
    /// on the first unanswered page that directly follows the current one goes through
    /// NextButtonClicked, so it only advances if the current page is answered. Any other page is
    /// reachable only when it is answered and not beyond the first unanswered page.
    /// </summary>
    public async void Go2Form(FormGroup fg)
    {
        OnNeedValidation?.Invoke(this, EventArgs.Empty);
        if (CurrentFormGroup.IsAnswered)
        {
            await SubmitQuestion(FormAnswersList);
        }
        
        if(fg.position == FirstUnansweredIndex)
        {
            // NextButtonClicked raises validation and saves again itself, so on this path those
            // steps run twice.
            if (_currentFormIndex + 1 == fg.position)
            {
                NextButtonClicked.Execute(null);
            }
            else 
            { if (fg.position <= FirstUnansweredIndex)
                {
                    _currentFormIndex = fg.position;
                    CurrentFormChanged();
                }
            }
            
        } else if (fg != null && fg.IsAnswered && fg.position <= FirstUnansweredIndex)
        {
            _currentFormIndex = fg.position;
            CurrentFormChanged();
        }
    }

    public event EventHandler OnNeedValidation;


    /// <summary>
    /// Re-raises every property derived from the index and clears any error left from the page
    /// being left.
    /// </summary>
    protected void CurrentFormChanged()
    {
        OnPropertyChanged(nameof(CurrentFormGroup));
        OnPropertyChanged(nameof(HorizontalOption));
        OnPropertyChanged(nameof(BackVisibility));
        ErrorLabelText = "";
    }

    /// <summary>
    /// For each options question on the current page marked retrieve_online, replaces its options
    /// with ones fetched from the service. It passes only the answers to questions listed in
    /// depends_on, or null when the question has none. Fetches run one after another.
    /// </summary>
    public async Task LoadOptions()
    {
        foreach (FormQuestion q in CurrentFormGroup.questions)
        {
            if(q.type == ControlType.options && q.retrieve_online)
            {
                List<FormAnswerQuestionModel> filteredFormAnswers = null;
                if (q.depends_on != null)
                {
                    filteredFormAnswers = FormAnswersList.FindAll(a => q.depends_on.Contains(a.formquestion_id));
                }
                q.options = await AppSessionUtil.getEvnezaService().GetFormOptionsOnline((int)q.id, filteredFormAnswers);
            }
        }
    }
    public void OnKeyboardShown(bool shown)
    {
        ShowHeader = shown;
        OnPropertyChanged(nameof(ShowHeader));
    }

    public bool OnLastScreen
    {
        get
        {
            return _currentFormIndex == Form.groups.Count - 1;
        }
    }

    /// <summary>
    /// Hidden on both the first and the last page.
    /// </summary>
    public bool BackVisibility
    {
        get
        {
            return _currentFormIndex != 0 && !OnLastScreen;
        }
    }

    public LayoutOptions HorizontalOption
    {
        get
        {
            if(OnLastScreen) return LayoutOptions.CenterAndExpand;
            else return LayoutOptions.EndAndExpand;
        }
    }

    /// <summary>
    /// ErrorIsVisible is derived from this text, so both notifications are raised together.
    /// </summary>
    public string ErrorLabelText {
        get
        {
            return _errorLabelText;
        } 
        set {
            _errorLabelText = value;
            OnPropertyChanged(nameof(ErrorLabelText));
            OnPropertyChanged(nameof(ErrorIsVisible));
        }
    }
    


    /// <summary>
    /// A new Command is built on every read. The index moves before the save. When it reaches
    /// groups.Count, CurrentFormGroup would be out of range, so the answers are sent instead of
    /// calling CurrentFormChanged. An unanswered page leaves the index where it is.
    /// </summary>
    public Command NextButtonClicked
    {
        get
        {
            return new Command(async () =>
            {
                ErrorLabelText = "";
                OnNeedValidation?.Invoke(this, EventArgs.Empty);
                
                if (CurrentFormGroup.IsAnswered)
                {
                    _currentFormIndex++;

                    await SubmitQuestion(FormAnswersList);

                    if (_currentFormIndex == Form.groups.Count)
                    {
                        await SendAllAnswers();
                    }
                    else
                    {
                        CurrentFormChanged();
                    }
                }

            });
        }
    }

    /// <summary>
    /// Going back does not require the current page to be answered; the page is only saved when it
    /// is.
    /// </summary>
    public Command BackButtonClicked
    {
        get
        {
            return new Command(async () =>
            {
                if (_currentFormIndex > 0)
                {
                    OnNeedValidation?.Invoke(this, EventArgs.Empty);

                    if (CurrentFormGroup.IsAnswered)
                    {
                        await SubmitQuestion(FormAnswersList);
                    }
                    _currentFormIndex--;
                    CurrentFormChanged();
                }
            });
        }
    }

    /// <summary>
    /// Sorting by position and renumbering 0..n-1 lets position act as a list index, which Go2Form
    /// relies on; e.g. positions 2, 5, 9 become 0, 1, 2. Empty labels get the localised send text
    /// on the last page and the next text elsewhere. Stored answers are copied into each question's
    /// Value, and each option is checked when its value is among them.
    /// </summary>
    public void AfterPush()
    {
        Form.groups = Form.groups.OrderBy(x => x.position).ToList();
        for (int i = 0; i < Form.groups.Count; i++)
        {
            Form.groups[i].position = i;
            if (string.IsNullOrWhiteSpace(Form.groups[i].save_button_label))
            {
                string buttonText = (i == Form.groups.Count - 1) ? "button.send" : "button.next";
                Form.groups[i].save_button_label = MessageUtil.getValue(buttonText);
            }

            if (FormAnswersList != null && FormAnswersList.Count > 0)
            {
                foreach (FormQuestion q in Form.groups[i].questions)
                {
                    List<FormAnswerQuestionModel> values = FormAnswersList.FindAll(X => X.formquestion_id == q.id);
                    q.Value = values.Select(x => x.value).ToList();

                    if (q.type == ControlType.options && q.options != null)
                    {
                        foreach (FormQuestionOption opt in q.options)
                        {
                            string value = q.Value.FirstOrDefault(o => o == opt.value);
                            opt.isChecked = (value != null);
                        }
                    }
                }
            }
        }
        // The -1 guard covers a form without groups.
        if (FirstUnansweredIndex != _currentFormIndex && FirstUnansweredIndex > -1)
        {
            _currentFormIndex = FirstUnansweredIndex;
            this.CurrentFormChanged();
        }
    }
    /// <summary>
    /// Does nothing when a form was passed in. Otherwise it tries GetForm and, if that returns
    /// null, falls back to GetFormByFormId with the answer id.
    /// </summary>
    public async Task GetFormGroups()
    {
        if (this.Form != null) return;


        EvnezaService zalrarelService = AppSessionUtil.getEvnezaService();

        Form = await zalrarelService.GetForm(FormId);

        if(Form == null)
        {
            Form = await zalrarelService.GetFormByFormId(FormId, FormAnswerId);
        }
    }

    /// <summary>
    /// Each call sends the whole answer list, not just the current page. Failures are logged with
    /// the class name and swallowed, so navigation carries on.
    /// </summary>
    public async Task SubmitQuestion(List<FormAnswerQuestionModel> formAnswerQuestionModels)
    {
        EvnezaService zalrarelService = AppSessionUtil.getEvnezaService();
        try
        {
            await zalrarelService.SaveFormAnswerQuestionModels(FormId, ZALRARELEvent.id, FormAnswerId, formAnswerQuestionModels);
        }
        catch (Exception e)
        {
            var properties = new Dictionary<string, string>
            {
                { "where", this.GetType().Name }
            };
            App.ErrorTracker.LogException(e, true, properties);
        }

    }

    /// <summary>
    /// The upload is only queued, and the thank-you page is pushed without waiting for it. The
    /// queued task fetches the stored answers and throws if posting reports failure.
    /// </summary>
    protected async Task SendAllAnswers()
    {
        RestQueueService.Instance.AddTask2Queue(async () =>
        {
            EvnezaService zalrarelService = AppSessionUtil.getEvnezaService();
            List<FormAnswerQuestionModel> fullAnswerList = await zalrarelService.GetAllAnswers(this.FormId, this.FormAnswerId);
            if (!await zalrarelService.PostAnswers(this.FormId, this.FormAnswerId, ZALRARELEvent.id, fullAnswerList))
            {
                throw new Exception("Message not sent");
            }
        });
        await App.PopAsync(false);
        await App.PushAsync(new ThankYouPage(ZALRARELEvent, Form.confirmation_text));
    }

    /// <summary>
    /// Searches every page in order and returns the first question with a matching id, or null.
    /// </summary>
    public FormQuestion FindQuestionById(int id)
    {
        foreach(FormGroup g in Form.groups)
        {
            foreach(FormQuestion q in g.questions)
            {
                if (q.id == id)
                {
                    return q;
                }
            }
        }

        return null;
    }
}
