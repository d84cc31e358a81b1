/*
 * Live voting client over Socket.IO. LiveVotingSocketIO connects to the /livevoting namespace,
 * joins the voting session and requests its settings on every open, and sends answers as
 * comma-separated payloads. Replies to requests arrive through per-request callbacks, while pushed
 * screen_update and results_update events are picked out of raw messages in OnMessage. Screen data
 * from both paths is normalised in UpdateQuestion before OnScreenUpdate fires. After a failed
 * close, it keeps issuing ConnectAsync every 10 seconds until the socket reopens.
 */
using rallavio.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace rallavio.Services
{
    /// <summary>
    /// Fallback shape used to read a question's JSON "type" field into answer_type when the main
    /// model leaves answer_type blank.
    /// </summary>
    public class AnswerTypeMessage
    {
        public AnswerTypeMessage question { get; set; }

        [JsonProperty("type")]
        public string answer_type { get; set; }
    }

    public class LiveVotingSocketIO : SocketIOClient
    {
        protected LiveVoting _liveVoting;

        public Action<LiveVotingEnrichment, LiveVotingEnrichmentResult> OnScreenUpdate;
        public Action<LiveVotingEnrichmentResult> OnResultsUpdate;
        public Action<string> OnAnswerUpdate;
        public Action<LiveVotingSettings> OnSettingsUpdate;

        private JsonSerializerSettings jsonSerializerSettings = new ()
        {
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
        };
        /// <summary>
        /// The server root comes from the EVNEZA_SOCKET_ROOT environment variable, with a built-in
        /// fallback; EIO=4 selects Engine.IO protocol version 4 over the WebSocket transport.
        /// </summary>
        public LiveVotingSocketIO(LiveVoting liveVoting) 
            : base(string.Format("{0}/socket.io/?EIO=4&transport=websocket", Environment.GetEnvironmentVariable("EVNEZA_SOCKET_ROOT") ?? "wss://socketio.eventvoting.example"), "/livevoting")
        {
            _liveVoting = liveVoting;
        }

        public void JoinLiveVoting()
        {
            // With no _liveVoting the payload is null; the reply is handled by OnSessionCallback.
            SendOrQueue("join_voting_session", _liveVoting?.id.ToString(), OnSessionCallback);
        }

        public void GetSettings()
        {
            SendOrQueue("get_room_settings", _liveVoting?.id.ToString(), OnSettingsCallback);
        }

        public void GetAnswer(int questionId)
        {
            // The payload is the voting id and question id, e.g. 12,5 for voting 12 and question
            // 5; the raw reply goes straight to OnAnswerUpdate.
            SendOrQueue("get_answer", $"{_liveVoting?.id},{questionId}", OnAnserCallback);
        }

        protected void OnAnserCallback(string message)
        {
            OnAnswerUpdate?.Invoke(message);
        }

        protected void OnSettingsCallback(string message)
        {
            // A reply that fails to parse is ignored, and OnSettingsUpdate does not fire.
            try
            {
                var setting = JsonConvert.DeserializeObject<LiveVotingSettings>(message, jsonSerializerSettings);
                OnSettingsUpdate?.Invoke(setting);
            } catch (Exception)
            {
            }
        }

        public void SendAnswer(LiveVotingEnrichment liveVotingEnrichment, Action<string> resultCallback = null)
        {
            // Requires answer and question.options to be non-null. If the first answer equals an
            // option's value, the option id is sent quoted, e.g. 12,5,"7". Otherwise the first
            // answer is sent as JSON-encoded free text after a null option slot, e.g.
            // 12,5,null,"hi", or as an empty JSON string when there is no answer.
            var option = liveVotingEnrichment.question.options.FirstOrDefault(o => o.value == liveVotingEnrichment.answer.FirstOrDefault());
            if (option == null)
            {
                var answerStr = JsonConvert.SerializeObject(liveVotingEnrichment.answer.FirstOrDefault() ?? "", jsonSerializerSettings);
                SendOrQueue(
                    "set_answer", 
                    $"{_liveVoting?.id},{liveVotingEnrichment.question.id},null,{answerStr}",
                    resultCallback);
            }
            else
            {
                SendOrQueue(
                    "set_answer", 
                    $"{_liveVoting?.id},{liveVotingEnrichment.question.id},\"{option.id}\"",
                    resultCallback);
            }
        }

        protected void OnSessionCallback(string message)
        {
            // The join reply is parsed as screen data, re-read as AnswerTypeMessage when
            // answer_type is blank, and parsed as results, where a failure just leaves null.
            // Exceptions from the first two parses are not caught here.
            var resEnrichment = JsonConvert.DeserializeObject<LiveVotingEnrichment>(message, jsonSerializerSettings);
            if (resEnrichment?.question != null && string.IsNullOrWhiteSpace(resEnrichment.question.answer_type))
            {
                var tmp = JsonConvert.DeserializeObject<AnswerTypeMessage>(message, jsonSerializerSettings);
                resEnrichment.question.answer_type = tmp.question.answer_type;
            }

            LiveVotingEnrichmentResult resEnrichmentResult = null;
            try
            {
                resEnrichmentResult = JsonConvert.DeserializeObject<LiveVotingEnrichmentResult>(message, jsonSerializerSettings);
            }
            catch (Exception)
            {
            }

            UpdateQuestion(resEnrichment, resEnrichmentResult);
        }

        protected override void OnMessage(string message)
        {
            // Every exception from base handling, parsing or the update handlers is swallowed.
            try
            {
                base.OnMessage(message);
                // "42" marks a Socket.IO event packet (Engine.IO message 4, Socket.IO event 2);
                // only packets for the /livevoting namespace go further.
                if (message.StartsWith("42", StringComparison.CurrentCultureIgnoreCase) &&
                    message.Contains("/livevoting,"))
                {
                    // Captures an optional numeric ack id (group 1), the event name (group 2) and
                    // the rest of the payload (group 3). The [A-z] range spans ASCII Z to a and so
                    // includes the underscore in names like screen_update.
                    var match = Regex.Match(message, @",([0-9]*),?\[\""([A-z]*)\"",\""?(.*)\""?\]", RegexOptions.CultureInvariant);
                    // A count of 4 is the whole match plus the three captures.
                    if (match.Success && match.Groups.Count == 4)
                    {
                        if (match.Groups[2].Value == "screen_update")
                        {
                            // Same handling as OnSessionCallback: answer_type fallback, a tolerant
                            // results parse, then UpdateQuestion.
                            var decodedMessage = RemoveDoubleJsonEncoding(match.Groups[3].Value);
                            var resEnrichment = JsonConvert.DeserializeObject<LiveVotingEnrichment>(decodedMessage, jsonSerializerSettings);
                            if (resEnrichment?.question != null && string.IsNullOrWhiteSpace(resEnrichment.question.answer_type))
                            {
                                var tmp = JsonConvert.DeserializeObject<AnswerTypeMessage>(decodedMessage, jsonSerializerSettings);
                                resEnrichment.question.answer_type = tmp.question.answer_type;
                            }

                            LiveVotingEnrichmentResult resEnrichmentResult = null;
                            try
                            {
                                resEnrichmentResult = JsonConvert.DeserializeObject<LiveVotingEnrichmentResult>(decodedMessage, jsonSerializerSettings);
                            }
                            catch(Exception)
                            {
                            }

                            UpdateQuestion(resEnrichment, resEnrichmentResult);
                        }
                        else if (match.Groups[2].Value == "results_update")
                        {
                            var decodedMessage = RemoveDoubleJsonEncoding(match.Groups[3].Value);
                            // Unlike screen updates, results go straight to OnResultsUpdate
                            // without UpdateQuestion.
                            var resEnrichmentResult = JsonConvert.DeserializeObject<LiveVotingEnrichmentResult>(decodedMessage, jsonSerializerSettings);

                            OnResultsUpdate?.Invoke(resEnrichmentResult);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        protected void UpdateQuestion(LiveVotingEnrichment question, LiveVotingEnrichmentResult res)
        {
            // Drops screen data that is null or has liveVotingId 0 without raising OnScreenUpdate.
            // Otherwise the question is marked required, a max_options of 0 becomes single choice
            // (min and max 1), and a null answer list becomes an empty one so SendAnswer can call
            // FirstOrDefault on it.
            if (question == null || question.liveVotingId == 0)
            {
                return;
            }
            if (question?.question != null)
            {
                question.question.required = true;
                // Some special cases
                if (question.question.max_options == 0)
                {
                    question.question.max_options = 1;
                    question.question.min_options = 1;
                }
            }
            if (question?.answer == null)
            {
                question.answer = new List<string>();
            }

            OnScreenUpdate?.Invoke(question, res);
        }

        protected override void OnOpen()
        {
            // Runs on every open, so a reconnect rejoins the session and fetches the settings
            // again.
            base.OnOpen();
            JoinLiveVoting();
            GetSettings();
        }

        protected override void OnClose(bool failure)
        {
            // Only a failed close reconnects. The calling thread blocks in 10-second steps, and
            // the first non-awaited ConnectAsync comes after the first wait. This repeats until
            // _event is signalled, _clientWebSocket becomes null or the socket reports open.
            base.OnClose(failure);
            if (_clientWebSocket == null) return;

            _event.Reset();

            while (failure && !_event.WaitOne(10_000) && _clientWebSocket!= null && !_clientWebSocket.IsOpen)
            {
                _clientWebSocket.ConnectAsync(_pathUrl, _sioNamespace);
            }
        }
    }
}
