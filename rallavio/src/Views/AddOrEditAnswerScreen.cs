/*
 * Screen for writing a new reply to an asked question or editing an existing one, built on
 * BaseQuestionScreen's text box, attachment list and upload indicator. The constructor loads any
 * existing reply text and attachments and picks the photo and video upload flags from the
 * question's category. Post uploads pending files, then creates or edits the reply with the
 * collected attachment uids. Delete removes an existing reply and leaves the screen.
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

public class AddOrEditAnswerScreen : BaseQuestionScreen
{
    private readonly AskedQuestion question;
    private readonly int _previousSelectedCategoryId;
    private AnswerData _answerData;

    /// <summary>
    /// A null answerData means a new reply. It selects the page title, hides the delete button and
    /// makes Post create rather than edit.
    /// </summary>
    public AddOrEditAnswerScreen(Event ev, AskedQuestion quest, AnswerData answerData = null) 
        : base(ev, answerData == null ? ev.GetLocalizedString("label.new.reply") : ev.GetLocalizedString("label.post.reply"))
    {
        _questionDelete.IsVisible = answerData != null;
        _answerData = answerData;
        _previousSelectedCategoryId = quest.category_id;
        question = quest;

        _TxtBox.Text = answerData?.content;

        if (answerData != null)
        {
            foreach(var item in answerData.attachments)
            {
                // Attachments with a blank uid are skipped: they are neither added to GuidResults
                // nor shown as thumbnails.
                if (!string.IsNullOrWhiteSpace(item.uid))
                {
                    GuidResults.Add(item.uid);

                    var type = MimeType.Unknown;
                    if(item.mimetype?.Contains("video") ?? false)
                    {
                        type = MimeType.Video;
                    } 
                    else if(item.mimetype?.Contains("image") ?? false)
                    {
                        type = MimeType.Photo;
                    }

                    // Rebuilds a MediaFile from the stored attachment so that existing attachments
                    // appear in Addpath and as thumbnails next to newly picked files.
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
        // Category 0 uses the upload flags set on zalrarelEvent. Otherwise the flags come from the
        // matching category. If no category id matches, the flags keep whatever value they already
        // had.
        if(_previousSelectedCategoryId == 0)
        {
            IsPhotoUpload = zalrarelEvent.questions_enable_photo_upload;
            IsVideoUpload = zalrarelEvent.questions_enable_video_upload;
        }
        else
        {
            for(int n=0; n < zalrarelEvent.question_categories.Count; n++)
            {
                if(zalrarelEvent.question_categories[n].id == _previousSelectedCategoryId)
                {
                    IsPhotoUpload = zalrarelEvent.question_categories[n].questions_enable_photo_upload;
                    IsVideoUpload = zalrarelEvent.question_categories[n].questions_enable_video_upload;
                    break;
                }
            }
        }
    }

    public override async Task Post(bool goBack= false)
    {
        bool isNewAnswer = false;
        bool posted = false;

        if (_answerData == null)
        {
            _answerData = new AnswerData
            {
                question_id = question.id,
                content = _TxtBox.Text,
                anonymous = false
            };
            isNewAnswer = true;
        }
        else
        {
            _answerData.content = _TxtBox.Text;
        }


        // Clearing both slots first means ProcessException at the end only sees failures from this
        // attempt.
        CapturedNormalException = null;
        CapturedWebException = null;
        try
        {
            bool uploaded = await UploadFiles();
            // On a false result Post returns here. The finally block still runs, but the indicator
            // reset and ProcessException below are skipped.
            if (!uploaded)
            {
                return;
            }
            _indicator.IsRunning = true;
            _indicator.IsVisible = true;
            if (isNewAnswer)
            {
                // A non-null result from PostQuestionAnswerAsync counts as success.
                uploaded = await _app.PostQuestionAnswerAsync(_answerData, GuidResults) != null;
            }
            else
            {
                // GuidResults also holds the uids of attachments loaded in the constructor, so the
                // edit sends existing attachments together with new ones.
                uploaded = await _app.EditAnswerAsync(_answerData.question_id, _answerData.id, _answerData.content, GuidResults);
            }

            if (uploaded)
            {
                posted = true;
                MarkToBeRefreshed<EventQuestionScreen>();
                if(GuidResults?.Count >0)
                {
                    await DisplayAlert(zalrarelEvent.GetLocalizedString("videoupload.title"), zalrarelEvent.GetLocalizedString("videoupload.msg"), "OK");
                }
                if (goBack)
                {
                    // If no EventQuestionScreen is found in the stack to pop back to, only this
                    // page is popped.
                    if (await App.PopTo<EventQuestionScreen>() == null)
                    {
                        await App.PopAsync();
                    }
                }
            }

        }
        catch (WebException ex)
        {
            CapturedWebException = ExceptionDispatchInfo.Capture(ex);
        }
        catch (Exception ex)
        {
            CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
        }
        finally
        {
            // A new reply that was not posted is created afresh on the next attempt.
            if (isNewAnswer && !posted)
            {
                _answerData = null;
            }
        }

        _indicator.IsVisible = false;
        _indicator.IsRunning = false;

        await ProcessException(false, true);
    }

    public override async Task Delete()
    {
        // isDeleting blocks a second delete while one is still running. A reply that was never
        // saved has nothing to delete.
        if (isDeleting || _answerData == null)
        {
            return;
        }
        isDeleting = true;

        try
        {
            await _app.DeleteAnswerAsync(_answerData.question_id, _answerData.id);
            MarkToBeRefreshed<QuestionAnswerScreen>();
            await App.PopAsync();
        }
        catch (Exception ex)
        {
            CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
            ProcessException(false, true);
        }
        finally
        {
            isDeleting = false;
        }
    }
}
