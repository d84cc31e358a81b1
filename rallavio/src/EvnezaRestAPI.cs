/*
 * Wraps the backend's HTTP API in typed async methods that build a relative path, and sometimes a
 * body, for each endpoint. Every call goes through Send, which adds the current user's key, turns
 * transport errors into WebException and broadcasts "logout" on a 401. Raw reads the status and
 * text, and the helpers then give the caller one of four styles. Call throws on any status of 300
 * or more and deserializes otherwise. Api returns status flags instead of throwing. A few methods
 * read Raw directly and map errors into the result object.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using rallavio.data.model;
using rallavio.Models;

namespace rallavio
{
    /// <summary>
    /// REST client of the backend. Every request carries the current user's public key; a 401 on a
    /// session request sends "logout". Transport failures and unexpected statuses surface as
    /// WebException, known refusals as the app's own exceptions.
    /// </summary>
    public class EvnezaRestAPI
    {
        /// <summary>
        /// Read only when the lazy Client is first built, so it must be set before the first
        /// request, and ResetClient must be called after changing it.
        /// </summary>
        public string RootURL { get; set; }

        /// <summary>
        /// Built lazily by Client and cleared by ResetClient; the next request then builds a new
        /// one.
        /// </summary>
        private HttpClient _client;
        /// <summary>
        /// Shared by every request and response. Null properties are left out of request bodies,
        /// and null values in responses are skipped. The Error handler marks each serialization
        /// error as handled, so a badly typed field is skipped instead of failing the whole
        /// deserialization.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Error = (s, e) => e.ErrorContext.Handled = true
        };

        /// <summary>
        /// The trailing slash is forced so relative paths append rather than replace the last
        /// segment. A root ending in "/api" or "/api/" becomes ".../api/", and "user/login"
        /// resolves to ".../api/user/login".
        /// </summary>
        private HttpClient Client => _client ??= new HttpClient
        {
            BaseAddress = new Uri(RootURL.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Forces the next request to build a client from the current RootURL; the old instance is
        /// dropped, not disposed.
        /// </summary>
        public void ResetClient()
        {
            _client = null;
        }

        /// <summary>
        /// Core of every request. The returned response is owned by the caller; Raw disposes it.
        /// The anonymous flag does not stop the key from being sent. It only stops a 401 from
        /// triggering the logout broadcast, so a failed login does not log the app out.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object body = null, bool anonymous = false)
        {
            // Read on each call, so after a user change the next request uses the new key without
            // rebuilding the client.
            var key = RootModel.Root.CurrentUser?.Public_key;
            var request = new HttpRequestMessage(method, path);
            if (key != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", key);
            // A body that is already HttpContent, like the photo stream, is sent as is; any other
            // object is serialized to UTF-8 JSON with the shared settings.
            if (body != null)
                request.Content = body as HttpContent ?? new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            try
            {
                response = await Client.SendAsync(request).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                // Connection-level failures become WebException with ConnectFailure, so callers
                // catch one exception type for transport problems.
                throw new WebException(e.Message, e, WebExceptionStatus.ConnectFailure, null);
            }
            catch (TaskCanceledException e)
            {
                // HttpClient reports its 30-second timeout as a cancellation; it is mapped to
                // WebException with status Timeout.
                throw new WebException("The operation has timed out", e, WebExceptionStatus.Timeout, null);
            }
            // Only a keyed, non-anonymous request counts as a lost session. The response is still
            // returned, so Call will also throw UnauthorizedException after the broadcast.
            if (response.StatusCode == HttpStatusCode.Unauthorized && key != null && !anonymous)
                MessagingCenter.Send(this, "logout");
            return response;
        }

        /// <summary>
        /// Reads the body fully before the response is disposed, so helpers work on the status and
        /// text alone.
        /// </summary>
        private async Task<(HttpStatusCode Status, string Body)> Raw(HttpMethod method, string path, object body = null, bool anonymous = false)
        {
            using var response = await Send(method, path, body, anonymous).ConfigureAwait(false);
            return (response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Any status of 300 or more throws the exception chosen by Failure. A success body that
        /// cannot be deserialized yields whatever the lenient settings produce, possibly null or
        /// default.
        /// </summary>
        private async Task<T> Call<T>(HttpMethod method, string path, object body = null, bool anonymous = false)
        {
            var (status, text) = await Raw(method, path, body, anonymous).ConfigureAwait(false);
            if ((int)status >= 300)
                throw Failure(status, text);
            return JsonConvert.DeserializeObject<T>(text, JsonSettings);
        }

        /// <summary>
        /// Same error behaviour as Call, but the parsed body is discarded; used for endpoints whose
        /// result callers ignore.
        /// </summary>
        private Task Do(HttpMethod method, string path, object body = null) => Call<JToken>(method, path, body);

        /// <summary>
        /// Never throws on an HTTP status, only on transport errors from Send, so Answered is
        /// always true here. Response is filled only on success; on failure it stays default, and
        /// callers test the flags.
        /// </summary>
        private async Task<APIResponse<T>> Api<T>(HttpMethod method, string path, object body = null, bool anonymous = false)
        {
            var (status, text) = await Raw(method, path, body, anonymous).ConfigureAwait(false);
            var success = (int)status < 300;
            return new APIResponse<T>
            {
                Answered = true,
                Success = success,
                NotFound = status == HttpStatusCode.NotFound,
                Forbidden = status == HttpStatusCode.Forbidden,
                Conflict = status == HttpStatusCode.Conflict,
                Response = success ? JsonConvert.DeserializeObject<T>(text, JsonSettings) : default
            };
        }

        /// <summary>
        /// Returns null for any text that is not a JSON object, such as an empty body, an HTML
        /// error page or a JSON array. That null is what lets Failure fall back to the status name.
        /// </summary>
        private static JObject Parse(string text)
        {
            try { return JObject.Parse(text); } catch (JsonException) { return null; }
        }

        /// <summary>
        /// Maps a failed status to an exception type, taking the message from the body's "error"
        /// field.
        /// </summary>
        private static Exception Failure(HttpStatusCode status, string text)
        {
            var body = Parse(text);
            // With no "error" field the enum name is used: 500 gives "InternalServerError", while
            // a code with no enum name, such as 418, gives "418".
            var message = (string)body?["error"] ?? status.ToString();
            switch ((int)status)
            {
                case 400:
                case 422:
                    return new ValidationException(message);
                case 401:
                    return new UnauthorizedException(message) { Password_reset = (bool?)body?["password_reset"] ?? false };
                case 404:
                    return new NotFoundException(message);
                // A 409 counts as an email conflict only when the body names the email. The email
                // and has_linkedin flag go into Exception.Data for the caller; any other 409 falls
                // to the default branch.
                case 409 when body != null && body["email"] != null:
                    var inUse = new EmailAlreadyInUseException(message);
                    inUse.Data["email"] = (string)body["email"];
                    inUse.Data["has_linkedin"] = (bool?)body["has_linkedin"];
                    return inUse;
                case 429:
                    return new LimitsException(message);
                default:
                    // For example, 500 with body {"error":"boom"} gives "The remote server
                    // returned an error: (500) boom." with status ProtocolError.
                    return new WebException($"The remote server returned an error: ({(int)status}) {message}.", null, WebExceptionStatus.ProtocolError, null);
            }
        }

        /// <summary>
        /// Formats with the invariant culture and escapes for use in a query, so 1.5 stays "1.5" in
        /// any locale, "a b&amp;c" becomes "a%20b%26c", and null becomes an empty value.
        /// </summary>
        private static string Q(object value) => Uri.EscapeDataString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");

        /// <summary>
        /// Joins ids as comma-separated text for a query, for example [3, 7] gives "3,7"; null
        /// gives an empty value.
        /// </summary>
        private static string Ids(IEnumerable<int> ids) => ids == null ? "" : string.Join(",", ids);

        // Accounts and sessions
        public Task<SessionUser> RegisterAsync(string firstName, string lastName, string email, string password) =>
            Call<SessionUser>(HttpMethod.Post, "user/register", new { first_name = firstName, last_name = lastName, email, password }, true);

        /// <summary>
        /// Never throws on a status: returns the raw body text and whether the status was below
        /// 300, leaving the caller to interpret either.
        /// </summary>
        public async Task<Tuple<string, bool>> RegisterOrganizerAsync(string firstName, string lastName, string email, string password)
        {
            var (status, text) = await Raw(HttpMethod.Post, "user/register-organizer", new { first_name = firstName, last_name = lastName, email, password }, true);
            return Tuple.Create(text, (int)status < 300);
        }

        public async Task<int> UpgradeOrganizerAsync()
        {
            var (status, text) = await Raw(HttpMethod.Post, "user/upgrade-organizer");
            // Yields the body's integer "status" on success; a failed status, a non-object body or
            // a missing field all give 0.
            return (int)status < 300 ? (int?)Parse(text)?["status"] ?? 0 : 0;
        }

        public Task<SessionUser> LoginAsync(string email, string password) =>
            Call<SessionUser>(HttpMethod.Post, "user/login", new { email, password }, true);

        public Task<SessionUser> SocialLoginAsync(string provider, string oauth2_code = null, string token = null, string first_name = null, string last_name = null) =>
            Call<SessionUser>(HttpMethod.Post, "user/social-login", new { provider, oauth2_code, token, first_name, last_name }, true);

        /// <summary>
        /// LinkedIn login is the social login with only the authorization code set; the null fields
        /// are left out of the body by the shared settings.
        /// </summary>
        public Task<SessionUser> LoginLinkedinAsync(string oauth2_code) => SocialLoginAsync("linkedin", oauth2_code);

        public Task<APIResponse<bool>> RecoverPassword(string email) =>
            Api<bool>(HttpMethod.Post, "user/recover-password", new { email }, true);

        /// <summary>
        /// Sends the whole serialized user, minus null properties. Unless IsPassword is true, any
        /// "password" property, matched case-insensitively, is removed first so a profile edit
        /// never carries a password.
        /// </summary>
        public Task<SessionUser> EditUserAsync(SessionUser user, bool IsPassword = false)
        {
            var body = JObject.FromObject(user, JsonSerializer.Create(JsonSettings));
            if (!IsPassword)
                body.Property("password", StringComparison.OrdinalIgnoreCase)?.Remove();
            return Call<SessionUser>(HttpMethod.Put, "user", body);
        }

        public Task<SessionUser> ResetPassword(string oldPassword, string newPassword) =>
            Call<SessionUser>(HttpMethod.Post, "user/password", new { old_password = oldPassword, new_password = newPassword });

        public Task<APIResponse<User>> GetUserAsync(int id) => Api<User>(HttpMethod.Get, $"users/{id}");

        public Task LogoutAsync() => Do(HttpMethod.Post, "user/logout");

        public Task DeleteEventAsync(Event eventModel) => Do(HttpMethod.Delete, $"events/{eventModel.id}/data");

        /// <summary>
        /// With a null event the query ends in "event_id=" with no value.
        /// </summary>
        public Task DeleteNetworkAccountAsync(Event eventModel) => Do(HttpMethod.Delete, $"user?event_id={eventModel?.id}");

        public Task<APIResponse<bool>> RegisterDeviceToken() =>
            Api<bool>(HttpMethod.Post, "user/device-token", new { token = App.PushToken, platform = DeviceInfo.Platform.ToString() });

        /// <summary>
        /// The push token is escaped because it is placed in the query string.
        /// </summary>
        public Task UnregisterDeviceToken() => Do(HttpMethod.Delete, "user/device-token?token=" + Q(App.PushToken));

        public Task<bool> UploadPhotoAsync(Stream photoBytes)
        {
            var content = new StreamContent(photoBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            // The stream content skips JSON serialization in Send and goes out as a raw JPEG body.
            return Call<bool>(HttpMethod.Put, "user/photo", content);
        }

        public Task<MessageStatus> RequestFlyerAsync(string name, string email) =>
            Call<MessageStatus>(HttpMethod.Post, "flyer", new { name, email }, true);

        public Task<Updates> GetUpdatesAsync() => Call<Updates>(HttpMethod.Get, "updates");

        // Events
        public Task<EventsResult> GetCurrentUserEventsAsync() => Call<EventsResult>(HttpMethod.Get, "events");

        public Task<Event> GetUserEventAsync(int id) => Call<Event>(HttpMethod.Get, $"events/{id}");

        /// <summary>
        /// Does not throw on a status. The body is deserialized even on failure, and if the server
        /// gave no error text one is synthesized, so a 404 becomes "status_404". An empty or
        /// unreadable body yields a fresh response object.
        /// </summary>
        public async Task<EventAddedResponse> AddEvent(string eventCode = null, int? event_id = null)
        {
            var (status, text) = await Raw(HttpMethod.Post, "events/add", new { code = eventCode, event_id });
            var response = JsonConvert.DeserializeObject<EventAddedResponse>(text, JsonSettings) ?? new EventAddedResponse();
            if ((int)status >= 300 && string.IsNullOrEmpty(response.error))
                response.error = "status_" + (int)status;
            return response;
        }

        /// <summary>
        /// Same error handling as AddEvent: a failure status with no server error becomes "status_"
        /// plus the code. The code is escaped for the query.
        /// </summary>
        public async Task<EventPreview> GetEventPreview(string eventCode)
        {
            var (status, text) = await Raw(HttpMethod.Get, "events/preview?code=" + Q(eventCode));
            var preview = JsonConvert.DeserializeObject<EventPreview>(text, JsonSettings) ?? new EventPreview();
            if ((int)status >= 300 && string.IsNullOrEmpty(preview.error))
                preview.error = "status_" + (int)status;
            return preview;
        }

        public Task<EventUnregisteredResponse> UnregisterEvent(int eventId) =>
            Call<EventUnregisteredResponse>(HttpMethod.Post, $"events/{eventId}/leave");

        public Task<bool> MarkAction(Event ev, string action) =>
            Call<bool>(HttpMethod.Post, $"events/{ev.id}/actions", new { action });

        /// <summary>
        /// A null object_id, object_detail or context is left out of the body rather than sent as
        /// null.
        /// </summary>
        public Task<bool> SendTrackingMessage(DateTime timestamp, int eventId, string objectType, string action, int? objectId = null, string objectDetail = null, string context = null) =>
            Call<bool>(HttpMethod.Post, $"events/{eventId}/tracking", new { timestamp, object_type = objectType, action, object_id = objectId, object_detail = objectDetail, context });

        public Task<NewsResult> GetEventNewsAsync(int eventId) => Call<NewsResult>(HttpMethod.Get, $"events/{eventId}/news");

        public Task<bool> markNotificationAsRead(int notificationId) =>
            Call<bool>(HttpMethod.Post, $"notifications/{notificationId}/read");

        public Task<List<LiveVoting>> GetLiveVotings(int event_id) => Call<List<LiveVoting>>(HttpMethod.Get, $"events/{event_id}/livevotings");

        // Program
        public Task<EventScheduleResult> GetEventProgramAsync(int eventId) =>
            Call<EventScheduleResult>(HttpMethod.Get, $"events/{eventId}/program");

        /// <summary>
        /// Zero is sent literally when an id is not given; the query always carries both
        /// parameters.
        /// </summary>
        public Task<EventScheduleResult> GetEventProgramOnBehalfAsync(int eventId, int user_id = 0, int participant_id = 0) =>
            Call<EventScheduleResult>(HttpMethod.Get, $"events/{eventId}/program?user_id={user_id}&participant_id={participant_id}");

        public Task<EventScheduleSelectResult> SelectProgram(bool status, int programId) =>
            Call<EventScheduleSelectResult>(HttpMethod.Post, $"program/{programId}/select", new { status });

        public Task<EventScheduleRateResult> RateProgram(int rating, int programId) =>
            Call<EventScheduleRateResult>(HttpMethod.Post, $"program/{programId}/rate", new { rating });

        public Task<bool> FavoriteProgramAsync(int programId) => Call<bool>(HttpMethod.Post, $"program/{programId}/favorite");

        public Task DeleteFavoriteProgramAsync(int programId) => Do(HttpMethod.Delete, $"program/{programId}/favorite");

        // Participants
        public Task<EventParticipantResult> GetEventParticipantsAsync(int eventId, string query = null, bool include_hidden = false) =>
            Call<EventParticipantResult>(HttpMethod.Get, $"events/{eventId}/participants?q={Q(query)}&include_hidden={include_hidden}");

        public Task<EventParticipant> GetEventParticipantAsync(int eventId, int userId) =>
            Call<EventParticipant>(HttpMethod.Get, $"events/{eventId}/participants/{userId}");

        public Task<EventParticipantResult> GetMyEventContactParticipantsAsync(int eventId) =>
            Call<EventParticipantResult>(HttpMethod.Get, $"events/{eventId}/contacts");

        public Task<EventParticipantResult> GetConnectionsAsync() => Call<EventParticipantResult>(HttpMethod.Get, "connections");

        public Task<User> AddParticipantAliases(int eventId, int participantId) =>
            Call<User>(HttpMethod.Post, $"events/{eventId}/participants/{participantId}/alias");

        public Task FavoriteEventParticipantAsync(int participantId, int userId) =>
            Do(HttpMethod.Post, "participants/favorite", new { participant_id = participantId, user_id = userId });

        public Task DeleteFavoriteEventParticipantAsync(int participantId, int userId) =>
            Do(HttpMethod.Delete, $"participants/favorite?participant_id={participantId}&user_id={userId}");

        public Task<MessageStatus> SendPoke(int eventId, int reciever_id, string message) =>
            Call<MessageStatus>(HttpMethod.Post, $"events/{eventId}/pokes", new { receiver_id = reciever_id, message });

        public Task<MessageStatus> SendMessageToUser(int reciever_id, string subject, string message) =>
            Call<MessageStatus>(HttpMethod.Post, $"users/{reciever_id}/message", new { subject, message });

        public Task<MessageStatus> SendMessage(int sponsor_id, string subject, string message) =>
            Call<MessageStatus>(HttpMethod.Post, $"sponsors/{sponsor_id}/message", new { subject, message });

        // Chats
        public Task<Chat> GetChatAsync(int eventId, int partnerId) => Call<Chat>(HttpMethod.Get, $"events/{eventId}/chats/{partnerId}");

        public Task<List<Chat>> GetChatsAsync(int partnerId) => Call<List<Chat>>(HttpMethod.Get, $"chats?partner_id={partnerId}");

        public Task<List<Chat>> GetYourChatsAsync(int userId) => Call<List<Chat>>(HttpMethod.Get, $"chats?user_id={userId}");

        public Task<SessionChatResult> GetAllChatSessionsAsync(int eventId) => Call<SessionChatResult>(HttpMethod.Get, $"events/{eventId}/chats");

        public Task<ChatMessage> SendChatMessageAsync(int eventId, int partnerId, string message) =>
            Call<ChatMessage>(HttpMethod.Post, $"events/{eventId}/chats/{partnerId}/messages", new { message });

        public Task<ChatMessagesResult> GetChatMessagesAsync(int chatId) => Call<ChatMessagesResult>(HttpMethod.Get, $"chats/{chatId}/messages");

        /// <summary>
        /// Unlike Call, the success body is returned as raw text and not deserialized; failures
        /// still throw through Failure.
        /// </summary>
        public async Task<string> MarkChatAsReadAsync(int chatId)
        {
            var (status, text) = await Raw(HttpMethod.Post, $"chats/{chatId}/read");
            if ((int)status >= 300)
                throw Failure(status, text);
            return text;
        }

        // Meetings
        public Task<MeetingResult> GetEventMeetingAsync(int eventId) => Call<MeetingResult>(HttpMethod.Get, $"events/{eventId}/meetings");

        /// <summary>
        /// Null id lists become empty parameters, so the query always carries both user_ids and
        /// speaker_ids.
        /// </summary>
        public Task<MeetingSlotResponse> GetMeetingAvailabilityAsync(int eventId, List<int> userIds = null, List<int> speakerIds = null) =>
            Call<MeetingSlotResponse>(HttpMethod.Get, $"events/{eventId}/meetings/slots?user_ids={Ids(userIds)}&speaker_ids={Ids(speakerIds)}");

        /// <summary>
        /// Invited participants are sent by their user_id. A null invite list, question or old
        /// meeting leaves that field out of the body, because nulls are ignored when serializing.
        /// </summary>
        public Task<APIResponse<NewMeetingResponse>> AddEventMeetingAsync(Event _event, DateTime startDate, DateTime endDate, int meetingLocationId,
            List<EventParticipant> invitedUsers, AskedQuestion askedQuestion, string name, string note, bool blocked, Meeting oldMeeting) =>
            Api<NewMeetingResponse>(HttpMethod.Post, $"events/{_event.id}/meetings", new
            {
                start = startDate, end = endDate, location_id = meetingLocationId,
                invited = invitedUsers?.Select(u => u.user_id).ToList(), question_id = askedQuestion?.id,
                name, note, blocked, old_meeting_id = oldMeeting?.id
            });

        public Task DeleteMeetingAsync(int eventId, int meetingId) => Do(HttpMethod.Delete, $"events/{eventId}/meetings/{meetingId}");

        /// <summary>
        /// reason and reject_code are always sent, as "" and 0 when not given.
        /// </summary>
        public Task<Invited> SetMeetingConfirmationAsync(Meeting meeting, string action, string reason = "", int reject_code = 0) =>
            Call<Invited>(HttpMethod.Post, $"meetings/{meeting.id}/confirmation", new { action, reason, reject_code });

        /// <summary>
        /// The body holds only the invited person's user_id.
        /// </summary>
        public Task<Invited> MeetingReInviteAsync(Meeting meeting, Invited invited) =>
            Call<Invited>(HttpMethod.Post, $"meetings/{meeting.id}/reinvite", new { invited.user_id });

        /// <summary>
        /// A bool in an interpolated query is written by bool.ToString, so the value is "True" or
        /// "False"; the participants query uses the same form.
        /// </summary>
        public Task<MeetingPointsResult> GetEventMeetingPointAsync(int eventId, bool include_hidden = false) =>
            Call<MeetingPointsResult>(HttpMethod.Get, $"events/{eventId}/meetingpoints?include_hidden={include_hidden}");

        // Questions and answers
        public Task<EventQuestionResponse> GetEventQuestionAsync(int eventId, long since) =>
            Call<EventQuestionResponse>(HttpMethod.Get, $"events/{eventId}/questions?since={since}");

        public Task<AskedQuestion> GetEventQuestionById(int eventId, int questionId) =>
            Call<AskedQuestion>(HttpMethod.Get, $"events/{eventId}/questions/{questionId}");

        /// <summary>
        /// The event id in the path comes from the question itself; a null attachments list is left
        /// out of the body.
        /// </summary>
        public Task<AskedQuestion> PostEventQuestionAsync(AskedQuestion question, List<string> GuidResults) =>
            Call<AskedQuestion>(HttpMethod.Post, $"events/{question.event_id}/questions",
                new { question.content, question.category_id, question.anonymous, attachments = GuidResults });

        public Task<AskedQuestion> EditQuestionAsync(int eventId, int questionId, string newContent, List<string> GuidResults) =>
            Call<AskedQuestion>(HttpMethod.Put, $"events/{eventId}/questions/{questionId}", new { content = newContent, attachments = GuidResults });

        public Task DeleteQuestionAsync(int eventId, int questionId) => Do(HttpMethod.Delete, $"events/{eventId}/questions/{questionId}");

        public Task<bool> markQuestionsAsRead(int eventId, DateTime marker) =>
            Call<bool>(HttpMethod.Post, $"events/{eventId}/questions/read", new { marker });

        public Task<AskedQuestion> FavoriteQuestionAsync(int questionId) => Call<AskedQuestion>(HttpMethod.Post, $"questions/{questionId}/favorite");

        public Task DeleteFavoriteAsync(int questionId) => Do(HttpMethod.Delete, $"questions/{questionId}/favorite");

        public Task<AskedQuestionAnswers> GetAnswerAsync(int questionId) => Call<AskedQuestionAnswers>(HttpMethod.Get, $"questions/{questionId}/answers");

        public Task<AnswerData> GetAnswerById(int questionId, int answerId) => Call<AnswerData>(HttpMethod.Get, $"questions/{questionId}/answers/{answerId}");

        public Task<AnswerData> PostQuestionAnswerAsync(AnswerData answer, List<string> GuidResults) =>
            Call<AnswerData>(HttpMethod.Post, $"questions/{answer.question_id}/answers", new { answer.content, answer.anonymous, attachments = GuidResults });

        public Task<AnswerData> EditAnswerAsync(int questionId, int answerId, string newContent, List<string> GuidResults) =>
            Call<AnswerData>(HttpMethod.Put, $"questions/{questionId}/answers/{answerId}", new { content = newContent, attachments = GuidResults });

        public Task DeleteAnswerAsync(int questionId, int answerId) => Do(HttpMethod.Delete, $"questions/{questionId}/answers/{answerId}");

        public Task<QuestionCategory> SubscribeQuestionCategoryAsync(int categoryId) =>
            Call<QuestionCategory>(HttpMethod.Post, $"questioncategories/{categoryId}/subscription");

        public Task UnsubscribeQuestionCategoryAsync(int categoryId) => Do(HttpMethod.Delete, $"questioncategories/{categoryId}/subscription");

        // Enrichments, forms
        public Task<List<Enrichment>> GetEventEnrichmentsAsync(int eventId) => Call<List<Enrichment>>(HttpMethod.Get, $"events/{eventId}/enrichments");

        /// <summary>
        /// Only the answer is sent; the enrichment id goes in the path. Failures show up as flags,
        /// not exceptions.
        /// </summary>
        public Task<APIResponse<Enrichment>> SaveEnrichment(int eventId, Enrichment enrichment) =>
            Api<Enrichment>(HttpMethod.Post, $"events/{eventId}/enrichments/{enrichment.id}", new { enrichment.answer });

        public Task<Form> GetFormByFormId(int formId) => Call<Form>(HttpMethod.Get, $"forms/{formId}");

        public Task<Form> GetAppFormByCode(string code, string lang) => Call<Form>(HttpMethod.Get, $"forms?code={Q(code)}&lang={Q(lang)}");

        public Task<List<FormQuestionOption>> GetFormOptions(int form_question_id, List<FormAnswerQuestionModel> depending_answers) =>
            Call<List<FormQuestionOption>>(HttpMethod.Post, $"formquestions/{form_question_id}/options", new { depending_answers });

        public Task<APIResponse<bool>> PostAnswers(int formId, int eventId, List<FormAnswerQuestionModel> answers) =>
            Api<bool>(HttpMethod.Post, $"forms/{formId}/answers", new { event_id = eventId, answers });

        // Exhibitors and sponsors
        public Task<ExhibitorsResult> GetExhibitorsAsync(int eventId, string query, int parent_id, long last_updated, IEnumerable<int> known) =>
            Call<ExhibitorsResult>(HttpMethod.Get, $"events/{eventId}/exhibitors?q={Q(query)}&parent_id={parent_id}&last_updated={last_updated}&known={Ids(known)}");

        /// <summary>
        /// The exhibitor list request above sends known ids through Ids and the query through Q, so
        /// null values become empty parameters.
        /// </summary>
        public Task<Exhibitor> GetExhibitorAsync(int eventId, int exhibitorId) => Call<Exhibitor>(HttpMethod.Get, $"events/{eventId}/exhibitors/{exhibitorId}");

        public Task<PromotionalItem> FavoriteSponsorAsync(int sponsorId) => Call<PromotionalItem>(HttpMethod.Post, $"sponsors/{sponsorId}/favorite");

        public Task DeleteFavoriteSponsorAsync(int sponsorId) => Do(HttpMethod.Delete, $"sponsors/{sponsorId}/favorite");

        // Files
        public async Task<Tuple<string, string>> Permission2UploadFile(int eventid, string key, string filePath)
        {
            // The server is asked for an upload grant naming the file and its MIME type, which is
            // detected from the local path. Only the file name, not the full path, is sent.
            var grant = await Call<JObject>(HttpMethod.Post, $"events/{eventid}/files", new { key, file_name = Path.GetFileName(filePath), type = Helpers.FileHelper.GetMimeFromFile(filePath) });
            // Item1 is the content type and Item2 the upload url; a field missing from the grant
            // gives null there.
            return Tuple.Create((string)grant["content_type"], (string)grant["url"]);
        }

        /// <summary>
        /// The uid is escaped because it forms a path segment.
        /// </summary>
        public Task<bool> UpdateStatusEventFile(string uid, string status) => Call<bool>(HttpMethod.Put, $"files/{Q(uid)}/status", new { status });
    }
}
