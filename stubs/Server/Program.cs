// Stands in for the app's backend: the REST routes EvnezaRestAPI calls, file uploads, socket.io /livevoting, LinkedIn sign-in.
using System.Text;
using EvnezaServer;
using Newtonsoft.Json.Linq;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null)
    builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("EVNEZA_SERVER_URL") ?? "http://127.0.0.1:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
var s = new Store(Environment.GetEnvironmentVariable("EVNEZA_SEED") ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var hub = new LiveVotingHub(s);
const int NEW_CHAT_MESSAGE = 1, EVENT_MESSAGE = 2, MEETING_INVITE = 3, MEETING_CONFIRM_OR_REJECT = 4, NEW_ANSWER = 5;

IResult Out(int status, object o) => Results.Text(Store.Json(o), "application/json", Encoding.UTF8, status);

JObject Session(HttpContext http)
{
    var auth = http.Request.Headers.Authorization.ToString();
    var key = auth.StartsWith("Token ") ? auth[6..] : null;
    return s.All("sessions").FirstOrDefault(x => key != null && (string)x["key"] == key);
}

void On(string method, string pattern, Func<Req, object> handler, bool anonymous = false) =>
    app.MapMethods(pattern, [method], async (HttpContext http) =>
    {
        var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
        var body = text.TrimStart().StartsWith('{') ? Store.Parse(text) : new JObject();
        lock (s)
        {
            var session = Session(http);
            var req = new Req(http, body, session == null ? null : s.Find("users", (int)session["user_id"], "Id"), (string)session?["key"]);
            if (req.Me == null && !anonymous)
                return Out(401, new { error = "invalid session" });
            try
            {
                var result = handler(req);
                return result as IResult ?? Out(200, result);
            }
            catch (Fail f)
            {
                return Out(f.Status, f.Body);
            }
        }
    });

// Views: stored rows as the app's models read them, seen by one user.
JObject Pub(JObject u) => u == null ? null : Store.Without(u, "Password", "Password_reset", "Device_tokens", "Is_organizer", "LinkedIn_id");
JObject User(int id) => Pub(s.Find("users", id, "Id"));
JObject SessionView(JObject u, string key, bool isNew = false)
{
    var v = Pub(u);
    v["Public_key"] = key;
    v["Is_new"] = isNew;
    return v;
}
JObject NewSession(JObject u, bool isNew = false)
{
    var old = s.Where("sessions", "user_id", (int)u["Id"]).FirstOrDefault();
    var key = (string)old?["key"] ?? Guid.NewGuid().ToString("N");
    if (old == null)
        s.Add("sessions", JObject.FromObject(new { key, user_id = (int)u["Id"] }));
    return SessionView(u, key, isNew);
}
JObject Member(int uid, int eventId) => s.All("members").FirstOrDefault(m => (int?)m["user_id"] == uid && (int)m["event_id"] == eventId);
bool IsJoined(int uid, int eventId) => (bool?)Member(uid, eventId)?["is_joined"] == true;
JObject Joined(Req r, int eventId) => IsJoined(r.Uid, eventId) ? s.Get("events", eventId) : throw new Fail(403, "not a participant of this event");
bool IsOrganizer(JObject u, int eventId) => (bool?)u["Is_organizer"] == true && IsJoined((int)u["Id"], eventId);

JObject Category(JObject c, int uid)
{
    var v = (JObject)c.DeepClone();
    v["subscribed"] = s.All("subscriptions").Any(x => (int)x["user_id"] == uid && (int)x["category_id"] == (int)c["id"]);
    return v;
}
JObject Notification(JObject n) => Store.Without(n, "user_id");
JObject EventView(JObject e, int uid, bool withSubevents = true)
{
    var v = (JObject)e.DeepClone();
    int id = (int)e["id"];
    var m = Member(uid, id);
    bool joined = (bool?)m?["is_joined"] == true, closed = (bool?)e["closed"] == true;
    v["joined"] = joined;
    v["unregistered"] = m != null && !joined;
    v["can_join"] = !joined && (!closed || (bool?)e["Allow_Join_From_Parent"] == true && IsJoined(uid, (int?)e["parent_id"] ?? 0));
    v["IsFull"] = (int?)e["max_participants"] > 0 && s.Where("members", "event_id", id).Count(x => (bool?)x["is_joined"] == true) >= (int)e["max_participants"];
    v["listing_status"] = m?["listing_status"] ?? 0;
    v["question_categories"] = new JArray(s.Where("question_categories", "event_id", id).Select(c => Category(c, uid)));
    v["forms"] = new JArray(s.Where("forms", "event_id", id).Select(f => Store.Without(f, "event_id", "code", "lang")));
    var enrichments = s.Where("enrichments", "event_id", id).ToList();
    v["hasEnrichments"] = enrichments.Count > 0;
    var open = enrichments.Where(x => !s.All("enrichment_answers").Any(a => (int)a["user_id"] == uid && (int)a["enrichment_id"] == (int)x["id"])).ToList();
    v["open_enrichments_count"] = open.Count;
    v["open_required_enrichments_count"] = open.Count(x => (bool?)x["required"] == true);
    foreach (var c in ((JObject)v["Enrichment_Categories"] ?? new JObject()).Properties())
        c.Value["open_count"] = open.Count(x => (int)x["category"] == int.Parse(c.Name));
    v["hasLiveVoting"] = s.Where("livevotings", "event_id", id).Any();
    v["sponsors"] = new JArray(s.Where("exhibitors", "Event_id", id).Where(x => (bool?)x["Is_sponsor"] == true).Select(x => Exhibitor(x, uid)));
    v["buttons"] = new JArray(s.Where("exhibitors", "Event_id", id).Where(x => (bool?)x["Is_home_button"] == true).Select(x => Exhibitor(x, uid)));
    v["Permissions"] = IsOrganizer(s.Find("users", uid, "Id"), id) ? new JArray("view_hidden_participants", "view_participant_schedule") : new JArray();
    v["ActionLogs"] = new JArray(s.Where("action_logs", "event_id", id).Where(a => (int)a["user_id"] == uid).Select(a => new JObject { ["Action"] = a["action"], ["Date_Updated"] = a["date"], ["Event_Id"] = id }));
    if (withSubevents)
        v["Subevents"] = new JArray(s.Where("events", "parent_id", id).Select(x => EventView(x, uid, false)));
    return v;
}
JObject UserEvent(JObject m, int uid) => new JObject
{
    ["user_id"] = uid, ["event_id"] = m["event_id"], ["is_joined"] = m["is_joined"], ["listing_status"] = m["listing_status"] ?? 0,
    ["date_created"] = m["date_created"], ["Event"] = EventView(s.Get("events", (int)m["event_id"]), uid)
};

JObject ProgramView(JObject p, int uid)
{
    var v = Store.Without(p, "speaker_ids");
    int id = (int)p["id"], capacity = (int?)p["capacity"] ?? 0;
    var taken = s.Where("selections", "program_id", id).ToList();
    var rates = s.Where("ratings", "program_id", id).ToList();
    v["is_selected"] = taken.Any(x => (int)x["user_id"] == uid);
    v["is_full"] = capacity > 0 && taken.Count >= capacity;
    v["spots_available"] = capacity > 0 ? Math.Max(0, capacity - taken.Count) : 0;
    v["is_favorite"] = s.Where("program_favorites", "program_id", id).Any(x => (int)x["user_id"] == uid);
    v["rate_count"] = rates.Count;
    v["rate_average"] = rates.Count > 0 ? rates.Average(x => (int)x["rating"]) : 0;
    v["rate_mine"] = (int?)rates.FirstOrDefault(x => (int)x["user_id"] == uid)?["rating"] ?? 0;
    v["speakers"] = new JArray(((JArray)p["speaker_ids"] ?? new JArray()).Select(x => s.Find("speakers", (int)x)));
    v["assignees"] ??= new JArray();
    v["order"] ??= 0;
    v["categories"] ??= new JArray();
    return v;
}
bool Overlap(JToken a, JToken b) => Store.T(a["start_utc"]) < Store.T(b["end_utc"]) && Store.T(b["start_utc"]) < Store.T(a["end_utc"]);
JObject Schedule(int eventId, int uid)
{
    var e = s.Get("events", eventId);
    var categories = (JArray)(e["program_categories"] ?? new JArray()).DeepClone();
    foreach (var c in categories)
        foreach (var o in c["options"])
            o["count"] = s.Where("program", "event_id", eventId).Count(p => p["categories"]?.Any(x => (string)x["name"] == (string)c["name"] && (string)x["value"] == (string)o["value"]) == true);
    return JObject.FromObject(new
    {
        Fetch_Time = Store.Now, Categories = categories, recommended_filter = new JArray(),
        Result = s.Where("program", "event_id", eventId).Select(p => ProgramView(p, uid))
    });
}

bool IsContact(int uid, int other) => uid != other && (
    s.All("chats").Any(c => (int)c["creatorId"] == uid && (int)c["partnerId"] == other || (int)c["creatorId"] == other && (int)c["partnerId"] == uid) ||
    s.All("meetings").Any(m => Involves(m, uid) && Involves(m, other)));
bool Involves(JObject m, int uid) => (int)m["initiator_id"] == uid || m["invited"].Any(i => (int)i["user_id"] == uid);
JObject ParticipantView(JObject m, int uid)
{
    int other = (int?)m["user_id"] ?? 0, eventId = (int)m["event_id"], pid = (int)m["participant_id"];
    var v = User(other) ?? Store.Without(m, "user_id", "event_id", "is_joined", "Email", "categories");
    v["Id"] = other;
    v["user_id"] = other;
    v["participant_id"] = other > 0 ? 0 : pid;
    foreach (var k in new[] { "Company", "Position" })
        v[k] = (string)v[k] ?? "";
    v["Image_full_url"] ??= v["Image_url"];
    var named = CategoryNames(m);
    v["categories"] = named;
    v["extra_profile_data"] = new JArray(named.Properties().Select(c => new JObject { ["name"] = c.Name, ["type"] = "text", ["value"] = new JArray(c.Value) }));
    v["hidden"] = (bool?)m["hidden"] == true;
    var mine = Favorite(uid, other, pid);
    var yours = other > 0 ? Favorite(other, uid, -1) : null;
    v["Is_favorite"] = mine != null;
    v["Favorite_you"] = yours != null;
    v["Date_favorite_updated"] = new[] { mine?["date"], yours?["date"] }.Max(d => (string)d);
    v["allow_email"] = (bool?)s.Find("users", other, "Id")?["Pref_receive_email_notifications"] == true;
    v["is_contact"] = IsContact(uid, other);
    v["can_poke"] = other != uid;
    v["program_selection"] = new JArray(s.Where("selections", "user_id", other).Select(x => (int)x["program_id"]).Where(p => (int?)s.Find("program", p)?["event_id"] == eventId));
    v["in_question_categories"] = new JArray(s.Where("subscriptions", "user_id", other).Select(x => (int)x["category_id"]).Where(c => (int?)s.Find("question_categories", c)?["event_id"] == eventId));
    v["Status"] = s.Where("sessions", "user_id", other).Any() ? "online" : "offline";
    return v;
}
JObject CategoryNames(JObject m)
{
    var cats = s.Find("events", (int)m["event_id"])?["participant_categories"];
    var named = new JObject();
    foreach (var c in ((JObject)m["categories"] ?? new JObject()).Properties())
        named[c.Name] = (string)cats?.FirstOrDefault(x => (string)x["name"] == c.Name)?["options"].FirstOrDefault(o => (string)o["value"] == (string)c.Value)?["name"] ?? c.Value;
    return named;
}
JObject Favorite(int from, int to, int pid) => s.Where("participant_favorites", "user_id", from).FirstOrDefault(f => to > 0 ? (int?)f["favorite_user_id"] == to : (int)f["participant_id"] == pid);
bool Listed(JObject m, bool includeHidden) => ((int?)m["user_id"] > 0 && (bool?)m["is_joined"] == true || (int?)m["user_id"] == 0) &&
    (includeHidden || (bool?)m["hidden"] != true && (bool?)s.Find("users", (int)m["user_id"], "Id")?["Pref_show_on_list"] != false);
JObject Participants(IEnumerable<JObject> list, JToken categories, int rootId)
{
    var result = list.ToList();
    var cats = (JArray)categories?.DeepClone() ?? new JArray();
    foreach (JObject c in cats)
        foreach (JObject o in (JArray)c["options"])
                o["count"] = result.Count(p => (string)p["categories"]?[(string)c["name"]] == (string)o["name"]);
    return JObject.FromObject(new
    {
        Fetch_Time = Store.Now, Result = result, count = result.Count, total_count = result.Count, offset = 0, total_offset = result.Count,
        timing = new JArray(), categories = cats, recommended_filter = new JArray(), root_community_id = rootId
    });
}

JObject ChatView(JObject c, int uid)
{
    int other = (int)c["creatorId"] == uid ? (int)c["partnerId"] : (int)c["creatorId"];
    var u = User(other);
    var messages = s.Where("messages", "chatId", (int)c["id"]).ToList();
    var v = (JObject)c.DeepClone();
    v["name"] = u?["First_name"];
    v["surname"] = u?["Last_name"];
    v["company"] = u?["Company"];
    v["position"] = u?["Position"];
    v["avatarUrl"] = v["imageUrl"] = u?["Image_url"];
    v["total"] = messages.Count;
    v["unread"] = messages.Count(x => (int)x["userId"] != uid && (bool?)x["read"] != true);
    v["lastMessageDate"] = messages.LastOrDefault()?["postedOn"];
    v["anonymous"] = 0;
    v["events_connected"] = new JArray((int)c["eventId"]);
    return v;
}
JObject ChatBetween(int eventId, int a, int b) => s.Where("chats", "eventId", eventId).FirstOrDefault(c =>
    (int)c["creatorId"] == a && (int)c["partnerId"] == b || (int)c["creatorId"] == b && (int)c["partnerId"] == a);

JObject MeetingView(JObject m)
{
    var v = (JObject)m.DeepClone();
    v["initiator"] = User((int)m["initiator_id"]);
    foreach (JObject i in (JArray)v["invited"])
        i["user"] = User((int)i["user_id"]);
    v["location"] = (m["location_id"]?.Type == JTokenType.Integer ? s.Find("meetingpoints", (int)m["location_id"]) : null) ?? new JObject();
    v["virtualroom_url"] = v["location"]["virtualroom_url"];
    v["start"] = v["start_local"] = m["start_utc"];
    v["end"] = v["end_local"] = m["end_utc"];
    return v;
}
JObject InvitedView(JObject m, int uid)
{
    var i = (JObject)m["invited"].First(x => (int)x["user_id"] == uid).DeepClone();
    i["user"] = User(uid);
    i["Meeting"] = MeetingView(m);
    return i;
}
bool Busy(int uid, JToken slot, bool blocked) => s.All("meetings").Any(m => (bool?)m["cancelled"] != true && ((bool?)m["blocked"] ?? false) == blocked && Overlap(m, slot) &&
    ((int)m["initiator_id"] == uid || m["invited"].Any(i => (int)i["user_id"] == uid && (int)i["state"] >= 0)));

JArray Attachments(JToken keys, string root) => new(((JArray)keys ?? new JArray()).Select(k => s.All("files").FirstOrDefault(f => (string)f["key"] == (string)k)).Where(f => f != null).Select(f =>
{
    var url = root + "/files/" + f["key"];
    return new JObject { ["id"] = f["id"], ["uid"] = f["key"], ["mimetype"] = f["content_type"], ["status"] = f["status"], ["full_url"] = url, ["media_url"] = url, ["1600_url"] = url, ["220_url"] = url, ["64_url"] = url };
}));
JObject AnswerView(JObject a, Req r)
{
    var v = Store.Without(a, "favorite_users");
    v["answerer"] = User((int)a["answerer_id"]);
    v["attachments"] = Attachments(a["attachments"], r.Root);
    v["is_favorite"] = false;
    return v;
}
JObject QuestionView(JObject q, Req r)
{
    var v = (JObject)q.DeepClone();
    bool hidden = (bool?)q["anonymous"] == true && (int)q["asker_id"] != r.Uid;
    v["asker"] = hidden ? new JObject() : User((int)q["asker_id"]);
    v["asker_id"] = hidden ? null : q["asker_id"];
    v["category"] = s.Find("question_categories", (int)q["category_id"])?["label"];
    v["attachments"] = Attachments(q["attachments"], r.Root);
    var favs = (JArray)q["favorite_users"] ?? new JArray();
    v["favorite_count"] = favs.Count;
    v["is_favorite"] = favs.Any(x => (int)x == r.Uid);
    var answers = s.Where("answers", "question_id", (int)q["id"]).ToList();
    v["answers"] = JObject.FromObject(new { count = answers.Count, mine = answers.Count(a => (int)a["answerer_id"] == r.Uid), data = answers.Select(a => AnswerView(a, r)) });
    return v;
}
void TouchQuestion(JObject q)
{
    q["lastUpdate"] = Store.Now;
    q["lastUpdateTimestamp"] = Store.Unix;
    s.Touch((int)q["event_id"], "Questions_Updated");
}
JObject OwnQuestion(Req r)
{
    var q = s.Get("questions", r.R("qid"));
    return (int)q["asker_id"] == r.Uid ? q : throw new Fail(403, "not your question");
}
JObject OwnAnswer(Req r)
{
    var a = s.Get("answers", r.R("aid"));
    return (int)a["answerer_id"] == r.Uid ? a : throw new Fail(403, "not your answer");
}

JObject EnrichmentView(JObject x, int uid)
{
    var v = Store.Without(x, "event_id", "category", "required");
    v["question"]["Category"] = x["category"];
    v["question"]["required"] = x["required"];
    var all = s.Where("enrichment_answers", "enrichment_id", (int)x["id"]).ToList();
    var mine = all.FirstOrDefault(a => (int)a["user_id"] == uid);
    v["answer"] = mine?["answer"] ?? new JArray();
    if (mine != null && (int)x["category"] == 2)
    {
        var options = (JArray)x["question"]["options"];
        var counts = options.Select(o => all.Count(a => a["answer"].Any(y => (string)y == (string)o["value"]))).ToList();
        double sum = counts.Sum();
        v["results"] = new JObject { ["groups"] = new JArray(options.Select((o, n) => new JObject {
            ["count"] = counts[n], ["group_key"] = o["value"], ["group_label"] = o["label"], ["percentage_of_total"] = sum > 0 ? counts[n] * 100 / sum : 0 })) };
    }
    return v;
}

JObject Exhibitor(JObject x, int uid)
{
    var v = Store.Without(x, "updated", "Email");
    v["Is_Favorite"] = s.Where("sponsor_favorites", "sponsor_id", (int)x["Id"]).Any(f => (int)f["user_id"] == uid);
    return v;
}

void Notify(int uid, int eventId, int type, string message, object data)
{
    s.Add("notifications", new
    {
        user_id = uid, event_id = eventId, Read = (string)null, Date_created = Store.Now,
        Content = new { message_type = type, event_id = eventId, message, data }
    }, "Id");
}
object Mail(string to, string subject, string body)
{
    s.Add("mails", new { to, subject, body, date = Store.Now });
    return new { sent = "yes" };
}

// Accounts and sessions
On("POST", "/user/register", r =>
{
    var email = r.S("email");
    if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(r.S("first_name")) || string.IsNullOrWhiteSpace(r.S("last_name")))
        throw new Fail(400, "first name, last name and e-mail are required");
    var existing = s.All("users").FirstOrDefault(u => string.Equals((string)u["Email"], email, StringComparison.OrdinalIgnoreCase));
    if (existing != null)
        throw new Fail(409, "email already in use", new { email, has_linkedin = (bool?)existing["LinkedIn"] == true });
    var user = s.Add("users", new { Email = email, First_name = r.S("first_name"), Last_name = r.S("last_name"), Password = r.S("password"),
        Activated = r.S("password") != null, Pref_show_on_list = true, Pref_available_for_chat = true, Pref_receive_email_notifications = true, Language_code = "en" }, "Id");
    Mail(email, "Welcome", "Your account was created.");
    return NewSession(user, true);
}, true);
On("POST", "/user/register-organizer", r =>
{
    var email = r.S("email");
    if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        throw new Fail(400, "invalid e-mail address", new { field = "email" });
    if (s.All("users").Any(u => string.Equals((string)u["Email"], email, StringComparison.OrdinalIgnoreCase)))
        throw new Fail(409, "this e-mail address is already registered", new { field = "email" });
    if ((r.S("password") ?? "").Length < 6)
        throw new Fail(400, "the password needs at least 6 characters", new { field = "password" });
    s.Add("users", new { Email = email, First_name = r.S("first_name"), Last_name = r.S("last_name"), Password = r.S("password"), Is_organizer = true,
        Activated = true, Pref_show_on_list = true, Pref_available_for_chat = true, Language_code = "en" }, "Id");
    Mail(email, "Organiser account", "Your organiser account was created.");
    return new { status = "ok" };
}, true);
On("POST", "/user/upgrade-organizer", r =>
{
    if ((bool?)r.Me["Is_organizer"] == true)
        return new { status = -1 };
    r.Me["Is_organizer"] = true;
    return new { status = 1 };
});
On("POST", "/user/login", r =>
{
    var user = s.All("users").FirstOrDefault(u => string.Equals((string)u["Email"], r.S("email"), StringComparison.OrdinalIgnoreCase));
    if (user != null && (bool?)user["Password_reset"] == true)
        throw new Fail(401, "password was reset", new { password_reset = true });
    if (user == null || (string)user["Password"] == null || (string)user["Password"] != r.S("password"))
        throw new Fail(401, "invalid e-mail or password", new { password_reset = false });
    return NewSession(user);
}, true);
On("POST", "/user/social-login", r =>
{
    var grant = s.All("oauth_codes").FirstOrDefault(c => (string)c["code"] == r.S("oauth2_code") && (string)c["provider"] == r.S("provider"))
        ?? throw new Fail(401, "invalid or used authorization code");
    grant.Remove();
    var user = r.Me ?? s.All("users").FirstOrDefault(u => (string)u["LinkedIn_id"] == (string)grant["profile_id"] ||
        string.Equals((string)u["Email"], (string)grant["email"], StringComparison.OrdinalIgnoreCase));
    bool isNew = user == null;
    user ??= s.Add("users", new { Email = (string)grant["email"], First_name = r.S("first_name") ?? (string)grant["first_name"],
        Last_name = r.S("last_name") ?? (string)grant["last_name"], Activated = true, Pref_show_on_list = true, Pref_available_for_chat = true, Language_code = "en" }, "Id");
    user["LinkedIn"] = true;
    user["LinkedIn_id"] = grant["profile_id"];
    user["Linkedin_profile_url"] = "https://linkedin.invalid/in/" + grant["profile_id"];
    return NewSession(user, isNew);
}, true);
On("POST", "/user/recover-password", r =>
{
    var user = s.All("users").FirstOrDefault(u => string.Equals((string)u["Email"], r.S("email"), StringComparison.OrdinalIgnoreCase))
        ?? throw new Fail(404, "e-mail address not found");
    var password = Guid.NewGuid().ToString("N")[..8];
    user["Password"] = password;
    user["Password_reset"] = false;
    return Mail((string)user["Email"], "Password recovery", "Your new password: " + password) != null;
}, true);
On("PUT", "/user", r =>
{
    var b = r.Body;
    if (b["First_name"] != null && string.IsNullOrEmpty((string)b["First_name"]) || b["Last_name"] != null && string.IsNullOrEmpty((string)b["Last_name"]))
        throw new Fail(400, "first name and surname are required");
    var email = (string)b["Email"];
    if (email != null && !string.Equals(email, (string)r.Me["Email"], StringComparison.OrdinalIgnoreCase) &&
        s.All("users").Any(u => string.Equals((string)u["Email"], email, StringComparison.OrdinalIgnoreCase)))
        throw new Fail(400, "e-mail address already in use");
    foreach (var key in new[] { "First_name", "Last_name", "Email", "Company", "Position", "Description", "Language_code", "Pref_show_on_list",
        "Pref_available_for_chat", "Pref_receive_email_notifications", "Auto_sync", "Password" })
        if (b[key] != null && b[key].Type != JTokenType.Null)
            r.Me[key] = b[key];
    foreach (var x in (JArray)b["hide_or_show_in_events"] ?? new JArray())
        if (Member(r.Uid, (int)x["event_id"]) is JObject m)
        {
            m["listing_status"] = x["listing_status"];
            s.Touch((int)x["event_id"], "Participants_Updated");
        }
    return SessionView(r.Me, r.Key);
});
On("POST", "/user/password", r =>
{
    if ((string)r.Me["Password"] != r.S("old_password"))
        throw new Fail(400, "the current password is not correct");
    if ((r.S("new_password") ?? "").Length < 6)
        throw new Fail(400, "the new password needs at least 6 characters");
    r.Me["Password"] = r.S("new_password");
    return SessionView(r.Me, r.Key);
});
On("GET", "/users/{id}", r => User(r.R("id")) ?? throw new Fail(404, "user not found"));
On("POST", "/user/logout", r =>
{
    s.Remove("sessions", x => (string)x["key"] == r.Key);
    return true;
});
On("DELETE", "/user", r =>
{
    int uid = r.Uid;
    foreach (var name in new[] { "sessions", "members", "selections", "program_favorites", "ratings", "subscriptions", "participant_favorites", "sponsor_favorites", "enrichment_answers", "notifications" })
        s.Remove(name, x => (int?)x["user_id"] == uid);
    r.Me.Remove();
    return true;
});
On("DELETE", "/events/{id}/data", r =>
{
    int eventId = r.R("id"), uid = r.Uid;
    var ids = s.Where("events", "parent_id", eventId).Select(e => (int)e["id"]).Append(eventId).ToList();
    s.Remove("members", m => (int?)m["user_id"] == uid && ids.Contains((int)m["event_id"]));
    s.Remove("selections", x => (int)x["user_id"] == uid && ids.Contains((int?)s.Find("program", (int)x["program_id"])?["event_id"] ?? 0));
    s.Remove("notifications", n => (int)n["user_id"] == uid && ids.Contains((int)n["event_id"]));
    ids.ForEach(i => s.Touch(i, "Participants_Updated"));
    return true;
});
On("POST", "/user/device-token", r =>
{
    var tokens = (JArray)(r.Me["Device_tokens"] ??= new JArray());
    if (!tokens.Any(t => (string)t == r.S("token")))
        tokens.Add(r.S("token"));
    return true;
});
On("DELETE", "/user/device-token", r =>
{
    ((JArray)r.Me["Device_tokens"])?.Where(t => (string)t == r.Q("token")).ToList().ForEach(t => t.Remove());
    return true;
});
On("POST", "/flyer", r => Mail(r.S("email"), "Flyer", "Flyer requested by " + r.S("name")), true);
On("GET", "/updates", r =>
{
    var updates = (JObject)(s.Db["updates"] ??= new JObject());
    var mine = s.Where("members", "user_id", r.Uid).Select(m => (int)m["event_id"]);
    return new
    {
        Events = mine.Select(id => { var u = (JObject)(updates[id.ToString()] ?? new JObject()).DeepClone(); u["Id"] = id; return u; }),
        Chat_Updated = updates["chats"], Events_Updated = updates["events"],
        Notifications = s.Where("notifications", "user_id", r.Uid).Select(Notification)
    };
});

// Events
On("GET", "/events", r => new { Fetch_Time = Store.Now, Result = s.Where("members", "user_id", r.Uid).Select(m => UserEvent(m, r.Uid)) });
On("GET", "/events/preview", r =>
{
    var code = s.All("codes").FirstOrDefault(c => string.Equals((string)c["code"], r.Q("code"), StringComparison.OrdinalIgnoreCase))
        ?? throw new Fail(404, "code does not exist", new { summary = new JObject() });
    var e = s.Get("events", (int)code["event_id"]);
    var v = Store.Without(code, "participant_email");
    v["name"] = e["name"];
    v["summary"] = new JObject { ["id"] = e["id"], ["name"] = e["name"], ["logo_url"] = e["logo_url"], ["icon_url"] = e["icon_url"], ["data_type"] = e["data_type"],
        ["start"] = e["start"], ["end"] = e["end"], ["start_utc"] = e["start_utc"], ["end_utc"] = e["end_utc"] };
    if ((bool?)code["is_single_use"] == true && (bool?)code["used"] == true)
        v["error"] = "code already used";
    else if (IsJoined(r.Uid, (int)e["id"]))
        v["added"] = true;
    return v;
});
On("GET", "/events/{id}", r =>
{
    var e = s.Get("events", r.R("id"));
    int parent = (int?)e["parent_id"] ?? 0;
    if (Member(r.Uid, (int)e["id"]) == null && (bool?)e["closed"] == true && !IsJoined(r.Uid, parent))
        throw new Fail(403, "this event is closed");
    return EventView(e, r.Uid);
});
On("POST", "/events/add", r =>
{
    JObject code = null, e;
    if (r.S("code") != null)
    {
        code = s.All("codes").FirstOrDefault(c => string.Equals((string)c["code"], r.S("code").Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new Fail(404, "code does not exist");
        if ((bool?)code["is_single_use"] == true && (bool?)code["used"] == true)
            throw new Fail(409, "code already used");
        e = s.Get("events", (int)code["event_id"]);
    }
    else
    {
        e = s.Get("events", (int?)r.Body["event_id"] ?? 0);
        if (!(bool)EventView(e, r.Uid, false)["can_join"] && !IsJoined(r.Uid, (int)e["id"]))
            throw new Fail(403, "this event is closed");
    }
    int eventId = (int)e["id"];
    if (IsJoined(r.Uid, eventId))
        return new { Event_id = eventId, added = false, error = "event already exists" };
    if ((bool)EventView(e, r.Uid, false)["IsFull"])
        return new { Event_id = eventId, added = false, error = "maximum participants reached" };
    var m = Member(r.Uid, eventId) ?? s.Add("members", JObject.FromObject(new { user_id = r.Uid, event_id = eventId, participant_id = s.NextId("members", "participant_id"), listing_status = 0, date_created = Store.Now, categories = new JObject() }));
    m["is_joined"] = true;
    ((JObject)(s.Db["updates"] ??= new JObject()))["events"] = Store.Now;
    int parent = (int?)e["parent_id"] ?? 0;
    if (parent > 0 && Member(r.Uid, parent) == null)
        s.Add("members", JObject.FromObject(new { user_id = r.Uid, event_id = parent, participant_id = s.NextId("members", "participant_id"), is_joined = true, listing_status = 0, date_created = Store.Now, categories = new JObject() }));
    if (code != null)
        code["used"] = true;
    s.Touch(eventId, "Participants_Updated");
    var lastName = ((string)r.Me["Last_name"] ?? "").ToLowerInvariant();
    var unclaimed = s.Where("members", "event_id", eventId).Where(x => ((int?)x["user_id"] ?? 0) == 0).ToList();
    var exact = unclaimed.FirstOrDefault(x => string.Equals((string)x["Email"], (string)r.Me["Email"], StringComparison.OrdinalIgnoreCase));
    var fuzzy = unclaimed.Where(x => x != exact && ((string)x["Last_name"] ?? "").ToLowerInvariant() == lastName).ToList();
    JObject Alias(JObject x) => new() { ["Id"] = x["participant_id"], ["First_name"] = x["First_name"], ["Last_name"] = x["Last_name"], ["Company"] = x["Company"] };
    return new
    {
        Event_id = eventId, added = true, Event = EventView(e, r.Uid),
        participant = exact == null && fuzzy.Count == 0 ? null : new { q = r.Me["Last_name"], exact_match = exact == null ? null : Alias(exact), fuzzy_matches = fuzzy.Select(Alias) }
    };
});
On("POST", "/events/{id}/leave", r =>
{
    var m = Member(r.Uid, r.R("id")) ?? throw new Fail(404, "not a participant of this event");
    m["is_joined"] = false;
    ((JObject)(s.Db["updates"] ??= new JObject()))["events"] = Store.Now;
    s.Remove("selections", x => (int)x["user_id"] == r.Uid && (int?)s.Find("program", (int)x["program_id"])?["event_id"] == r.R("id"));
    s.Touch(r.R("id"), "Participants_Updated");
    return new { Event_id = r.R("id"), is_joined = false };
});
On("POST", "/events/{id}/actions", r =>
{
    Joined(r, r.R("id"));
    s.Add("action_logs", new { user_id = r.Uid, event_id = r.R("id"), action = r.S("action"), date = Store.Now });
    return true;
});
On("POST", "/events/{id}/tracking", r =>
{
    var row = (JObject)r.Body.DeepClone();
    row["user_id"] = r.Uid;
    row["event_id"] = r.R("id");
    s.Add("tracking", row);
    return true;
});
On("GET", "/events/{id}/tracking", r => IsOrganizer(r.Me, r.R("id")) ? s.Where("tracking", "event_id", r.R("id")) : throw new Fail(403, "only organisers see the tracking"));
On("GET", "/events/{id}/news", r => new { fetch_time = Store.Now, Result = s.Where("news", "event_id", Joined(r, r.R("id")).Value<int>("id")) });
On("POST", "/notifications/{id}/read", r =>
{
    var n = s.Find("notifications", r.R("id"), "Id");
    if (n == null || (int)n["user_id"] != r.Uid)
        throw new Fail(404, "notification not found");
    n["Read"] = Store.Now;
    return true;
});
On("GET", "/events/{id}/livevotings", r => s.Where("livevotings", "event_id", Joined(r, r.R("id")).Value<int>("id")).Select(v => new { id = v["id"], name = v["name"], is_open = v["is_open"], session_name = v["session_name"] }));
On("POST", "/livevotings/{id}/state", r =>
{
    var v = s.Get("livevotings", r.R("id"));
    if (!IsOrganizer(r.Me, (int)v["event_id"]))
        throw new Fail(403, "only organisers control a live voting");
    foreach (var key in new[] { "current_question", "votingEnabled", "resultsVisible", "isLive", "is_open" })
        if (r.Body[key] != null)
            v[key] = r.Body[key];
    hub.Broadcast((int)v["id"]);
    return true;
});

// Program
On("GET", "/events/{id}/program", r =>
{
    int eventId = r.R("id"), uid = r.Uid;
    Joined(r, eventId);
    int.TryParse(r.Q("user_id"), out var other);
    int.TryParse(r.Q("participant_id"), out var pid);
    if (other > 0 || pid > 0)
    {
        if (!IsOrganizer(r.Me, eventId))
            throw new Fail(403, "only organisers can view a participant's program");
        uid = other > 0 ? other : (int?)s.Find("members", pid, "participant_id")?["user_id"] ?? throw new Fail(404, "participant not found");
    }
    return Schedule(eventId, uid);
});
On("POST", "/program/{id}/select", r =>
{
    var p = s.Get("program", r.R("id"));
    Joined(r, (int)p["event_id"]);
    var deselected = new List<int>();
    bool error = false, full = false;
    s.Remove("selections", x => (int)x["user_id"] == r.Uid && (int)x["program_id"] == (int)p["id"]);
    if ((bool?)r.Body["status"] == true)
    {
        if ((bool?)p["is_selectable"] != true)
            throw new Fail(400, "this session can't be selected");
        full = (int?)p["capacity"] > 0 && s.Where("selections", "program_id", (int)p["id"]).Count() >= (int)p["capacity"];
        error = full;
        if (!full)
        {
            foreach (var x in s.Where("selections", "user_id", r.Uid).ToList())
                if (s.Find("program", (int)x["program_id"]) is JObject other && (int)other["event_id"] == (int)p["event_id"] && Overlap(other, p))
                {
                    deselected.Add((int)other["id"]);
                    x.Remove();
                }
            s.Add("selections", JObject.FromObject(new { user_id = r.Uid, program_id = (int)p["id"] }));
        }
    }
    s.Touch((int)p["event_id"], "Schedule_Updated", "Participants_Updated");
    var mine = s.Where("selections", "user_id", r.Uid).Select(x => (int)x["program_id"]);
    return new { selected = !error && (bool?)r.Body["status"] == true, deselected, error, is_full = full, selected_ids = mine, program_item = ProgramView(p, r.Uid) };
});
On("POST", "/program/{id}/rate", r =>
{
    var p = s.Get("program", r.R("id"));
    Joined(r, (int)p["event_id"]);
    int rating = (int?)r.Body["rating"] ?? 0;
    if ((bool?)p["rate_enabled"] != true || rating < 1 || rating > 5)
        throw new Fail(400, "rating must be 1 to 5 on a session open for rating");
    s.Remove("ratings", x => (int)x["user_id"] == r.Uid && (int)x["program_id"] == (int)p["id"]);
    s.Add("ratings", JObject.FromObject(new { user_id = r.Uid, program_id = (int)p["id"], rating }));
    var v = ProgramView(p, r.Uid);
    return new { rate_mine = v["rate_mine"], rate_count = v["rate_count"], rate_average = v["rate_average"] };
});
On("POST", "/program/{id}/favorite", r =>
{
    s.Get("program", r.R("id"));
    s.Remove("program_favorites", x => (int)x["user_id"] == r.Uid && (int)x["program_id"] == r.R("id"));
    s.Add("program_favorites", JObject.FromObject(new { user_id = r.Uid, program_id = r.R("id") }));
    return true;
});
On("DELETE", "/program/{id}/favorite", r =>
{
    s.Remove("program_favorites", x => (int)x["user_id"] == r.Uid && (int)x["program_id"] == r.R("id"));
    return true;
});

// Participants
On("GET", "/events/{id}/participants", r =>
{
    var e = Joined(r, r.R("id"));
    var q = (r.Q("q") ?? "").ToLowerInvariant();
    var list = s.Where("members", "event_id", (int)e["id"]).Where(m => Listed(m, r.Q("include_hidden") == "True")).Select(m => ParticipantView(m, r.Uid))
        .Where(p => q == "" || $"{p["First_name"]} {p["Last_name"]} {p["Company"]}".ToLowerInvariant().Contains(q));
    var result = Participants(list, e["participant_categories"], (int?)e["parent_id"] > 0 ? (int)e["parent_id"] : (int)e["id"]);
    var own = Member(r.Uid, (int)e["id"]);
    result["recommended_filter"] = new JArray((own == null ? new JObject() : CategoryNames(own)).Properties().Select(c => new JObject { ["name"] = c.Name, ["options"] = new JArray(c.Value) }));
    return result;
});
On("GET", "/events/{id}/participants/{uid}", r =>
{
    Joined(r, r.R("id"));
    var m = Member(r.R("uid"), r.R("id"));
    return m == null || (bool?)m["is_joined"] != true ? throw new Fail(404, "participant not found") : ParticipantView(m, r.Uid);
});
On("GET", "/events/{id}/contacts", r =>
{
    var e = Joined(r, r.R("id"));
    var list = s.Where("members", "event_id", (int)e["id"]).Where(m => Listed(m, true) && IsContact(r.Uid, (int)m["user_id"])).Select(m => ParticipantView(m, r.Uid));
    return Participants(list, e["participant_categories"], (int)e["id"]);
});
On("GET", "/connections", r =>
{
    var events = s.Where("members", "user_id", r.Uid).Where(m => (bool?)m["is_joined"] == true).Select(m => (int)m["event_id"]).ToList();
    var list = s.All("members").Where(m => events.Contains((int)m["event_id"]) && Listed(m, true) && IsContact(r.Uid, (int)m["user_id"]))
        .GroupBy(m => (int)m["user_id"]).Select(g =>
        {
            var v = ParticipantView(g.First(), r.Uid);
            v["events_connected_ids"] = new JArray(g.Select(m => (int)m["event_id"]));
            v["events_connected"] = new JArray(g.Select(m => EventView(s.Get("events", (int)m["event_id"]), r.Uid, false)));
            return v;
        });
    return Participants(list, null, 0);
});
On("POST", "/events/{id}/participants/{pid}/alias", r =>
{
    var m = s.Find("members", r.R("pid"), "participant_id");
    if (m == null || (int)m["event_id"] != r.R("id") || ((int?)m["user_id"] ?? 0) != 0)
        throw new Fail(404, "participant not found");
    var own = Member(r.Uid, r.R("id"));
    m["user_id"] = r.Uid;
    m["is_joined"] = true;
    foreach (var key in new[] { "First_name", "Last_name", "Email" })
        m.Remove(key);
    own?.Remove();
    foreach (var key in new[] { "Company", "Position" })
        if (string.IsNullOrEmpty((string)r.Me[key]) && m[key] != null)
            r.Me[key] = m[key];
    s.Touch(r.R("id"), "Participants_Updated");
    return Pub(r.Me);
});
On("POST", "/participants/favorite", r =>
{
    int pid = (int?)r.Body["participant_id"] ?? 0, to = (int?)r.Body["user_id"] ?? 0;
    if (to > 0 ? s.Find("users", to, "Id") == null : s.Find("members", pid, "participant_id") == null)
        throw new Fail(404, "participant not found");
    s.Remove("participant_favorites", f => f == Favorite(r.Uid, to, pid));
    s.Add("participant_favorites", JObject.FromObject(new { user_id = r.Uid, participant_id = pid, favorite_user_id = to, date = Store.Now }));
    return true;
});
On("DELETE", "/participants/favorite", r =>
{
    int.TryParse(r.Q("participant_id"), out var pid);
    int.TryParse(r.Q("user_id"), out var to);
    s.Remove("participant_favorites", f => f == Favorite(r.Uid, to, pid));
    return true;
});
On("POST", "/events/{id}/pokes", r =>
{
    Joined(r, r.R("id"));
    var m = s.Find("members", (int?)r.Body["receiver_id"] ?? 0, "participant_id");
    if (m == null || (int)m["event_id"] != r.R("id") || (int?)m["user_id"] > 0)
        throw new Fail(404, "participant not found");
    s.Add("pokes", new { event_id = r.R("id"), from = r.Uid, to = m["participant_id"], message = r.S("message"), date = Store.Now });
    return Mail((string)m["Email"], $"{r.Me["First_name"]} {r.Me["Last_name"]} invites you to the app", r.S("message"));
});
On("POST", "/users/{id}/message", r =>
{
    var to = s.Get("users", r.R("id"), "Id");
    return Mail((string)to["Email"], r.S("subject"), $"From {r.Me["Email"]}: {r.S("message")}");
});
On("POST", "/sponsors/{id}/message", r =>
{
    var x = s.Get("exhibitors", r.R("id"), "Id");
    return Mail((string)x["Email"] ?? "exhibitor" + x["Id"], r.S("subject"), $"From {r.Me["Email"]}: {r.S("message")}");
});

// Chats
JObject OpenChat(Req r, int eventId, int partner)
{
    Joined(r, eventId);
    if (!IsJoined(partner, eventId) || partner == r.Uid)
        throw new Fail(404, "participant not found");
    return ChatBetween(eventId, r.Uid, partner) ?? s.Add("chats", new { eventId, creatorId = r.Uid, partnerId = partner, startedOn = Store.Now });
}
On("GET", "/events/{id}/chats/{partner}", r => ChatView(OpenChat(r, r.R("id"), r.R("partner")), r.Uid));
On("GET", "/chats", r =>
{
    int.TryParse(r.Q("partner_id"), out var partner);
    return s.All("chats").Where(c => ((int)c["creatorId"] == r.Uid || (int)c["partnerId"] == r.Uid) &&
        (partner == 0 || (int)c["creatorId"] == partner || (int)c["partnerId"] == partner)).Select(c => ChatView(c, r.Uid));
});
On("GET", "/events/{id}/chats", r => new
{
    Fetch_Time = Store.Now,
    Result = s.Where("chats", "eventId", Joined(r, r.R("id")).Value<int>("id")).Where(c => (int)c["creatorId"] == r.Uid || (int)c["partnerId"] == r.Uid)
        .Where(c => s.Where("messages", "chatId", (int)c["id"]).Any()).Select(c => ChatView(c, r.Uid))
});
On("POST", "/events/{id}/chats/{partner}/messages", r =>
{
    if (string.IsNullOrWhiteSpace(r.S("message")))
        throw new Fail(400, "empty message");
    var chat = OpenChat(r, r.R("id"), r.R("partner"));
    int limit = (int?)s.Db["unanswered_chat_limit"] ?? 3;
    bool Unanswered(JObject c) => (int)c["creatorId"] == r.Uid && !s.Where("messages", "chatId", (int)c["id"]).Any(m => (int)m["userId"] != r.Uid)
        && s.Where("messages", "chatId", (int)c["id"]).Any();
    if (!s.Where("messages", "chatId", (int)chat["id"]).Any() && (int)chat["creatorId"] == r.Uid && s.All("chats").Count(Unanswered) >= limit)
        throw new Fail(429, "too many unanswered chats");
    var message = s.Add("messages", new { chatId = (int)chat["id"], userId = r.Uid, message = r.S("message").Trim(), postedOn = Store.Now, read = false, status = true });
    ((JObject)(s.Db["updates"] ??= new JObject()))["chats"] = Store.Now;
    Notify(r.R("partner"), r.R("id"), NEW_CHAT_MESSAGE, $"{r.Me["First_name"]}: {message["message"]}", new { partnerId = r.Uid, chatId = chat["id"] });
    return message;
});
On("GET", "/chats/{id}/messages", r =>
{
    var chat = s.Get("chats", r.R("id"));
    if ((int)chat["creatorId"] != r.Uid && (int)chat["partnerId"] != r.Uid)
        throw new Fail(403, "not your chat");
    return new { messages = s.Where("messages", "chatId", r.R("id")).Select(m => { var v = (JObject)m.DeepClone(); v["isRight"] = (int)m["userId"] == r.Uid; v["isLeft"] = (int)m["userId"] != r.Uid; return v; }) };
});
On("POST", "/chats/{id}/read", r =>
{
    var chat = s.Get("chats", r.R("id"));
    var unread = s.Where("messages", "chatId", r.R("id")).Where(m => (int)m["userId"] != r.Uid && (bool?)m["read"] != true).ToList();
    unread.ForEach(m => m["read"] = true);
    return new { status = "ok", chat_id = chat["id"], marked = unread.Count };
});

// Meetings
On("GET", "/events/{id}/meetings", r =>
{
    int eventId = Joined(r, r.R("id")).Value<int>("id");
    var all = s.Where("meetings", "event_id", eventId).ToList();
    return new
    {
        Fetch_Time = Store.Now,
        organized = all.Where(m => (int)m["initiator_id"] == r.Uid).Select(MeetingView),
        Result = all.Where(m => m["invited"].Any(i => (int)i["user_id"] == r.Uid)).Select(MeetingView)
    };
});
On("GET", "/events/{id}/meetings/slots", r =>
{
    var e = Joined(r, r.R("id"));
    var users = (r.Q("user_ids") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)
        .Concat((r.Q("speaker_ids") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(id => (int?)s.Find("speakers", int.Parse(id))?["user_id"] ?? 0).Where(u => u > 0)).ToList();
    var points = new JArray(s.Where("meetingpoints", "event_id", (int)e["id"]).Select(p => (int)p["id"]));
    var slots = new List<JObject>();
    foreach (var hours in (JArray)e["meeting_hours"] ?? new JArray())
        for (var t = Store.T(hours["start_utc"]); t < Store.T(hours["end_utc"]); t = t.AddMinutes(30))
        {
            string from = Store.Iso(t), to = Store.Iso(t.AddMinutes(30));
            var slot = new JObject { ["Start"] = from, ["End"] = to, ["start_utc"] = from, ["end_utc"] = to, ["start_local"] = from, ["end_local"] = to,
                ["Type"] = "meeting", ["Name"] = "", ["Location_ids"] = points };
            bool busy = Busy(r.Uid, slot, false);
            int othersBusy = users.Count(u => Busy(u, slot, false) || Busy(u, slot, true));
            slot["Self_busy"] = busy ? 1 : 0;
            slot["Self_blocked"] = Busy(r.Uid, slot, true) ? 1 : 0;
            slot["Self_available"] = busy || Busy(r.Uid, slot, true) ? 0 : 1;
            slot["Others_busy"] = othersBusy;
            slot["Others_available"] = users.Count - othersBusy;
            slot["note_required"] = (bool?)hours["note_required"] ?? false;
            slot["note_description"] = hours["note_description"];
            slots.Add(slot);
        }
    return new { Fetch_Time = Store.Now, Result = slots };
});
On("POST", "/events/{id}/meetings", r =>
{
    var e = Joined(r, r.R("id"));
    var invited = ((JArray)r.Body["invited"] ?? new JArray()).Select(x => (int)x).ToList();
    bool blocked = (bool?)r.Body["blocked"] == true;
    var slot = new JObject { ["start_utc"] = r.Body["start"], ["end_utc"] = r.Body["end"] };
    if (Store.T(slot["end_utc"]) <= Store.T(slot["start_utc"]) || !blocked && invited.Count == 0)
        throw new Fail(400, "a meeting needs a time span and invitees");
    int oldId = (int?)r.Body["old_meeting_id"] ?? 0;
    if (invited.Any(u => !IsJoined(u, (int)e["id"])))
        throw new Fail(404, "participant not found");
    if (invited.Append(r.Uid).Any(u => s.All("meetings").Any(m => (int)m["id"] != oldId && (bool?)m["cancelled"] != true && Overlap(m, slot) &&
        ((int)m["initiator_id"] == u || m["invited"].Any(i => (int)i["user_id"] == u && (int)i["state"] >= 0)))))
        return Out(409, new { error = "time slot is no longer available" });
    JObject rejected = null;
    if (oldId > 0 && s.Find("meetings", oldId) is JObject old && Involves(old, r.Uid))
    {
        old["cancelled"] = true;
        old["Cancel_Reason"] = "rescheduled";
        if (old["invited"].FirstOrDefault(i => (int)i["user_id"] == r.Uid) is JObject mine)
        {
            mine["state"] = -1;
            mine["reason_text"] = "rescheduled";
            rejected = InvitedView(old, r.Uid);
        }
    }
    var meeting = s.Add("meetings", new
    {
        event_id = (int)e["id"], initiator_id = r.Uid, name = r.S("name"), details = r.S("note"), start_utc = slot["start_utc"], end_utc = slot["end_utc"],
        location_id = (int?)r.Body["location_id"] > 0 ? r.Body["location_id"] : null, question_id = r.Body["question_id"], blocked, cancelled = false, can_cancel = true,
        invited = invited.Select(u => new { user_id = u, state = 0, reason = (int?)null, reason_text = (string)null })
    });
    s.Touch((int)e["id"], "Meetings_Updated");
    invited.ForEach(u => Notify(u, (int)e["id"], MEETING_INVITE, $"{r.Me["First_name"]} invites you to a meeting", new { meetingId = meeting["id"] }));
    var v = MeetingView(meeting);
    v["rejected_meeting"] = rejected;
    return v;
});
On("DELETE", "/events/{id}/meetings/{mid}", r =>
{
    var m = s.Get("meetings", r.R("mid"));
    if ((int)m["event_id"] != r.R("id") || (int)m["initiator_id"] != r.Uid)
        throw new Fail(403, "only the organiser of a meeting can delete it");
    m.Remove();
    s.Touch(r.R("id"), "Meetings_Updated");
    return true;
});
On("POST", "/meetings/{id}/confirmation", r =>
{
    var m = s.Get("meetings", r.R("id"));
    var mine = (JObject)m["invited"].FirstOrDefault(i => (int)i["user_id"] == r.Uid) ?? throw new Fail(403, "you are not invited to this meeting");
    var action = r.S("action");
    if (action != "accept" && action != "reject")
        throw new Fail(400, "action must be accept or reject");
    mine["state"] = action == "accept" ? 1 : -1;
    mine["reason"] = action == "accept" ? null : (int?)r.Body["reject_code"] > 0 ? r.Body["reject_code"] : 3;
    mine["reason_text"] = action == "accept" ? null : r.S("reason");
    s.Touch((int)m["event_id"], "Meetings_Updated");
    Notify((int)m["initiator_id"], (int)m["event_id"], MEETING_CONFIRM_OR_REJECT, $"{r.Me["First_name"]} {(action == "accept" ? "accepted" : "declined")} your meeting", new { meetingId = m["id"] });
    return InvitedView(m, r.Uid);
});
On("POST", "/meetings/{id}/reinvite", r =>
{
    var m = s.Get("meetings", r.R("id"));
    if ((int)m["initiator_id"] != r.Uid)
        throw new Fail(403, "only the organiser of a meeting can invite again");
    var invitee = (JObject)m["invited"].FirstOrDefault(i => (int)i["user_id"] == ((int?)r.Body["user_id"] ?? 0)) ?? throw new Fail(404, "invitee not found");
    invitee["state"] = 0;
    invitee["reason"] = null;
    invitee["reason_text"] = null;
    s.Touch((int)m["event_id"], "Meetings_Updated");
    Notify((int)invitee["user_id"], (int)m["event_id"], MEETING_INVITE, $"{r.Me["First_name"]} invites you again", new { meetingId = m["id"] });
    return InvitedView(m, (int)invitee["user_id"]);
});
On("GET", "/events/{id}/meetingpoints", r => new { Fetch_Time = Store.Now, Result = s.Where("meetingpoints", "event_id", Joined(r, r.R("id")).Value<int>("id")) });

// Questions and answers
On("GET", "/events/{id}/questions", r =>
{
    int eventId = Joined(r, r.R("id")).Value<int>("id");
    long.TryParse(r.Q("since"), out var since);
    return new
    {
        Fetch_Time = Store.Now,
        Result = s.Where("questions", "event_id", eventId).Where(q => (long)q["lastUpdateTimestamp"] > since).Select(q => QuestionView(q, r)),
        deleted = s.Where("deleted_questions", "event_id", eventId).Where(d => (long)d["ts"] > since).Select(d => (int)d["id"])
    };
});
On("GET", "/events/{id}/questions/{qid}", r =>
{
    Joined(r, r.R("id"));
    var q = s.Get("questions", r.R("qid"));
    return (int)q["event_id"] == r.R("id") ? QuestionView(q, r) : throw new Fail(404, "question not found");
});
On("POST", "/events/{id}/questions", r =>
{
    int eventId = Joined(r, r.R("id")).Value<int>("id");
    if (string.IsNullOrWhiteSpace(r.S("content")))
        throw new Fail(400, "a question needs text");
    int category = (int?)r.Body["category_id"] ?? 0;
    if (category == 0)
        category = (int?)s.Where("question_categories", "event_id", eventId).FirstOrDefault()?["id"] ?? 0;
    if ((int?)s.Find("question_categories", category)?["event_id"] != eventId)
        throw new Fail(400, "unknown question category");
    var q = s.Add("questions", new { event_id = eventId, category_id = category, asker_id = r.Uid, anonymous = (bool?)r.Body["anonymous"] == true, content = r.S("content"),
        attachments = r.Body["attachments"] ?? new JArray(), favorite_users = new JArray(), date_created = Store.Now, createdTimestamp = Store.Unix });
    TouchQuestion(q);
    foreach (var sub in s.Where("subscriptions", "category_id", category).Where(x => (int)x["user_id"] != r.Uid))
        Notify((int)sub["user_id"], eventId, EVENT_MESSAGE, "New question: " + q["content"], new { questionId = q["id"] });
    return QuestionView(q, r);
});
On("PUT", "/events/{id}/questions/{qid}", r =>
{
    var q = OwnQuestion(r);
    if (string.IsNullOrWhiteSpace(r.S("content")))
        throw new Fail(400, "a question needs text");
    q["content"] = r.S("content");
    q["attachments"] = r.Body["attachments"] ?? q["attachments"];
    TouchQuestion(q);
    return QuestionView(q, r);
});
On("DELETE", "/events/{id}/questions/{qid}", r =>
{
    var q = OwnQuestion(r);
    if (s.Where("answers", "question_id", (int)q["id"]).Any())
        throw new Fail(409, "a question with answers can't be deleted");
    q.Remove();
    s.Add("deleted_questions", JObject.FromObject(new { id = (int)q["id"], event_id = (int)q["event_id"], ts = Store.Unix }));
    s.Touch((int)q["event_id"], "Questions_Updated");
    return true;
});
On("POST", "/events/{id}/questions/read", r =>
{
    (Member(r.Uid, r.R("id")) ?? throw new Fail(403, "not a participant of this event"))["questions_read"] = r.Body["marker"];
    return true;
});
On("POST", "/questions/{qid}/favorite", r =>
{
    var q = s.Get("questions", r.R("qid"));
    var favs = (JArray)(q["favorite_users"] ??= new JArray());
    if (!favs.Any(x => (int)x == r.Uid))
        favs.Add(r.Uid);
    TouchQuestion(q);
    return QuestionView(q, r);
});
On("DELETE", "/questions/{qid}/favorite", r =>
{
    var q = s.Get("questions", r.R("qid"));
    ((JArray)q["favorite_users"])?.Where(x => (int)x == r.Uid).ToList().ForEach(x => x.Remove());
    TouchQuestion(q);
    return true;
});
On("GET", "/questions/{qid}/answers", r =>
{
    var answers = s.Where("answers", "question_id", s.Get("questions", r.R("qid")).Value<int>("id")).ToList();
    return new { my_answer_count = answers.Count(a => (int)a["answerer_id"] == r.Uid), result = answers.Select(a => AnswerView(a, r)) };
});
On("GET", "/questions/{qid}/answers/{aid}", r =>
{
    var a = s.Get("answers", r.R("aid"));
    return (int)a["question_id"] == r.R("qid") ? AnswerView(a, r) : throw new Fail(404, "answer not found");
});
On("POST", "/questions/{qid}/answers", r =>
{
    var q = s.Get("questions", r.R("qid"));
    Joined(r, (int)q["event_id"]);
    if (string.IsNullOrWhiteSpace(r.S("content")))
        throw new Fail(400, "an answer needs text");
    var a = s.Add("answers", new { question_id = (int)q["id"], answerer_id = r.Uid, anonymous = (bool?)r.Body["anonymous"] == true, content = r.S("content"),
        attachments = r.Body["attachments"] ?? new JArray(), date_created = Store.Now });
    TouchQuestion(q);
    if ((int)q["asker_id"] != r.Uid)
        Notify((int)q["asker_id"], (int)q["event_id"], NEW_ANSWER, "New answer: " + a["content"], new { questionId = q["id"], answerId = a["id"] });
    return AnswerView(a, r);
});
On("PUT", "/questions/{qid}/answers/{aid}", r =>
{
    var a = OwnAnswer(r);
    if (string.IsNullOrWhiteSpace(r.S("content")))
        throw new Fail(400, "an answer needs text");
    a["content"] = r.S("content");
    a["attachments"] = r.Body["attachments"] ?? a["attachments"];
    TouchQuestion(s.Get("questions", (int)a["question_id"]));
    return AnswerView(a, r);
});
On("DELETE", "/questions/{qid}/answers/{aid}", r =>
{
    var a = OwnAnswer(r);
    a.Remove();
    TouchQuestion(s.Get("questions", (int)a["question_id"]));
    return true;
});
On("POST", "/questioncategories/{id}/subscription", r =>
{
    var c = s.Get("question_categories", r.R("id"));
    Joined(r, (int)c["event_id"]);
    if ((int?)c["subscribe_policy"] != 0 && !IsOrganizer(r.Me, (int)c["event_id"]))
        throw new Fail(403, "this category can't be subscribed to");
    s.Remove("subscriptions", x => (int)x["user_id"] == r.Uid && (int)x["category_id"] == (int)c["id"]);
    s.Add("subscriptions", JObject.FromObject(new { user_id = r.Uid, category_id = (int)c["id"] }));
    s.Touch((int)c["event_id"], "Questions_Updated", "Participants_Updated");
    return Category(c, r.Uid);
});
On("DELETE", "/questioncategories/{id}/subscription", r =>
{
    var c = s.Get("question_categories", r.R("id"));
    s.Remove("subscriptions", x => (int)x["user_id"] == r.Uid && (int)x["category_id"] == (int)c["id"]);
    s.Touch((int)c["event_id"], "Questions_Updated", "Participants_Updated");
    return true;
});

// Enrichments and forms
On("GET", "/events/{id}/enrichments", r => s.Where("enrichments", "event_id", Joined(r, r.R("id")).Value<int>("id")).Select(x => EnrichmentView(x, r.Uid)));
On("POST", "/events/{id}/enrichments/{eid}", r =>
{
    Joined(r, r.R("id"));
    var x = s.Get("enrichments", r.R("eid"));
    var answer = ((JArray)r.Body["answer"] ?? new JArray()).Select(a => (string)a).Where(a => !string.IsNullOrEmpty(a)).ToList();
    var q = x["question"];
    var mine = s.Where("enrichment_answers", "enrichment_id", (int)x["id"]).FirstOrDefault(a => (int)a["user_id"] == r.Uid);
    if (mine != null && (bool?)q["editable"] != true)
        throw new Fail(409, "this question was already answered");
    if (answer.Count == 0 && (bool?)x["required"] == true)
        throw new Fail(400, "an answer is required");
    if ((string)q["answer_type"] == "options" && answer.Any(a => !q["options"].Any(o => (string)o["value"] == a)))
        throw new Fail(400, "unknown option");
    mine?.Remove();
    s.Add("enrichment_answers", JObject.FromObject(new { user_id = r.Uid, enrichment_id = (int)x["id"], answer }));
    return EnrichmentView(x, r.Uid);
});
On("GET", "/forms/{id}", r => Store.Without(s.Get("forms", r.R("id")), "event_id", "code", "lang"));
On("GET", "/forms", r =>
{
    var forms = s.All("forms").Where(f => (string)f["code"] == r.Q("code")).ToList();
    var form = forms.FirstOrDefault(f => (string)f["lang"] == r.Q("lang")) ?? forms.FirstOrDefault() ?? throw new Fail(404, "form not found");
    return Store.Without(form, "event_id", "code", "lang");
}, true);
JObject FormQuestion(int id) => s.All("forms").SelectMany(f => f["groups"]).SelectMany(g => g["questions"]).Cast<JObject>().FirstOrDefault(q => (int)q["id"] == id);
On("POST", "/formquestions/{id}/options", r =>
{
    var q = FormQuestion(r.R("id")) ?? throw new Fail(404, "question not found");
    var given = ((JArray)r.Body["depending_answers"] ?? new JArray()).Select(a => (string)a["value"]).ToList();
    return q["options"].Where(o => o["depends_value"] == null || given.Contains((string)o["depends_value"]));
});
On("POST", "/forms/{id}/answers", r =>
{
    var form = s.Get("forms", r.R("id"));
    var answers = (JArray)r.Body["answers"] ?? new JArray();
    var missing = form["groups"].SelectMany(g => g["questions"]).Where(q => (bool?)q["required"] == true &&
        !answers.Any(a => (int)a["formquestion_id"] == (int)q["id"] && !string.IsNullOrWhiteSpace((string)a["value"]))).Select(q => (string)q["label"]).ToList();
    if (missing.Count > 0)
        throw new Fail(400, "required: " + string.Join(", ", missing));
    s.Add("form_answers", new { form_id = (int)form["id"], event_id = r.Body["event_id"], user_id = r.Uid, submit_date = Store.Now, answers });
    return true;
});
On("GET", "/forms/{id}/answers", r => s.Where("form_answers", "form_id", r.R("id")).Where(a => (int)a["user_id"] == r.Uid));

// Exhibitors and sponsors
On("GET", "/events/{id}/exhibitors", r =>
{
    var e = Joined(r, r.R("id"));
    var q = (r.Q("q") ?? "").ToLowerInvariant();
    int.TryParse(r.Q("parent_id"), out var parent);
    long.TryParse(r.Q("last_updated"), out var since);
    var all = s.Where("exhibitors", "Event_id", (int)e["id"]).ToList();
    var known = (r.Q("known") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
    var tags = (JArray)e["exhibitor_tags"]?.DeepClone() ?? new JArray();
    foreach (JObject c in tags)
        foreach (JObject o in (JArray)c["options"])
            o["count"] = all.Count(x => ((int?)x["parent_id"] ?? 0) == parent && x["tags"]?.Any(g => (string)g["name"] == (string)c["name"] && g["options"].Any(v => (string)v == (string)o["value"])) == true);
    return new
    {
        Fetch_Time = Store.Now, tags, deleted = known.Where(id => !all.Any(x => (int)x["Id"] == id)),
        Result = all.Where(x => ((int?)x["parent_id"] ?? 0) == parent && (since == 0 || (long?)x["updated"] > since || !known.Contains((int)x["Id"])) &&
            $"{x["Name"]} {x["Category"]} {x["Description"]}".ToLowerInvariant().Contains(q)).Select(x => Exhibitor(x, r.Uid))
    };
});
On("GET", "/events/{id}/exhibitors/{xid}", r =>
{
    Joined(r, r.R("id"));
    var x = s.Get("exhibitors", r.R("xid"), "Id");
    return (int)x["Event_id"] == r.R("id") ? Exhibitor(x, r.Uid) : throw new Fail(404, "exhibitor not found");
});
On("POST", "/sponsors/{id}/favorite", r =>
{
    var x = s.Get("exhibitors", r.R("id"), "Id");
    s.Remove("sponsor_favorites", f => (int)f["user_id"] == r.Uid && (int)f["sponsor_id"] == (int)x["Id"]);
    s.Add("sponsor_favorites", JObject.FromObject(new { user_id = r.Uid, sponsor_id = (int)x["Id"] }));
    return Exhibitor(x, r.Uid);
});
On("DELETE", "/sponsors/{id}/favorite", r =>
{
    s.Remove("sponsor_favorites", f => (int)f["user_id"] == r.Uid && (int)f["sponsor_id"] == r.R("id"));
    return true;
});

// Files: a grant names the upload URL, the upload stores the bytes, /files serves them.
var types = new Dictionary<string, string> { [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif", [".mp4"] = "video/mp4", [".mov"] = "video/quicktime", [".pdf"] = "application/pdf" };
var blobs = new Dictionary<string, byte[]>();
On("POST", "/events/{id}/files", r =>
{
    Joined(r, r.R("id"));
    var key = r.S("key");
    if (string.IsNullOrWhiteSpace(key) || s.All("files").Any(f => (string)f["key"] == key))
        return new { content_type = (string)null, url = (string)null };
    var type = types.GetValueOrDefault(Path.GetExtension(r.S("file_name") ?? "").ToLowerInvariant()) ?? types.GetValueOrDefault("." + r.S("type"));
    s.Add("files", new { key, event_id = r.R("id"), user_id = r.Uid, content_type = type, status = "pending" });
    return new { content_type = type, url = r.Root + "/upload/" + Uri.EscapeDataString(key) };
});
On("PUT", "/files/{uid}/status", r =>
{
    var f = s.All("files").FirstOrDefault(x => (string)x["key"] == (string)r.Http.Request.RouteValues["uid"]) ?? throw new Fail(404, "file not found");
    f["status"] = r.S("status");
    return true;
});
app.MapPut("/upload/{key}", async (HttpContext http, string key) =>
{
    using var buffer = new MemoryStream();
    await http.Request.Body.CopyToAsync(buffer);
    lock (s)
    {
        var f = s.All("files").FirstOrDefault(x => (string)x["key"] == key);
        if (f == null || (string)f["status"] != "pending")
            return Out(403, new { error = "upload not granted" });
        blobs[key] = buffer.ToArray();
        f["status"] = "uploaded";
        f["size"] = buffer.Length;
        return Results.Ok();
    }
});
app.MapPut("/user/photo", async (HttpContext http) =>
{
    using var buffer = new MemoryStream();
    await http.Request.Body.CopyToAsync(buffer);
    lock (s)
    {
        var session = Session(http);
        if (session == null)
            return Out(401, new { error = "invalid session" });
        var key = "photo-" + Guid.NewGuid().ToString("N");
        blobs[key] = buffer.ToArray();
        s.Add("files", new { key, user_id = session["user_id"], content_type = http.Request.ContentType ?? "image/jpeg", status = "uploaded", size = buffer.Length });
        s.Find("users", (int)session["user_id"], "Id")["Image_url"] = $"{http.Request.Scheme}://{http.Request.Host}/files/{key}";
        return Out(200, true);
    }
});
app.MapGet("/files/{key}", (string key) =>
{
    lock (s)
        return blobs.TryGetValue(key, out var data) ? Results.Bytes(data, (string)s.All("files").First(f => (string)f["key"] == key)["content_type"]) : Results.NotFound();
});

// LinkedIn sign-in stand-in: a form that redirects to redirect_uri with a one-time code.
app.MapGet("/linkedin/authorize", (HttpContext http) =>
{
    var q = http.Request.Query;
    // A missing redirect_uri falls back to this server's own /oauth_success page, and client_id,
    // response_type and scope are never read. LinkedIn's authorization endpoint instead requires
    // all of these and rejects a redirect_uri that is not registered for the app.
    var redirect = q["redirect_uri"].FirstOrDefault() ?? $"{http.Request.Scheme}://{http.Request.Host}/oauth_success";
    if (string.IsNullOrWhiteSpace(q["email"]))
        return Results.Content($"""
            <html><body><h1>Sign in with LinkedIn</h1><form method="get">
            <input type="hidden" name="redirect_uri" value="{System.Net.WebUtility.HtmlEncode(redirect)}"/><input type="hidden" name="state" value="{System.Net.WebUtility.HtmlEncode(q["state"])}"/>
            E-mail <input name="email"/> First name <input name="first_name"/> Last name <input name="last_name"/> <button type="submit">Allow</button>
            </form></body></html>
            """, "text/html");
    // Any e-mail submitted through the form gets a code with no sign-in step. The profile_id is
    // derived from the lowercased e-mail, so the same address always maps to the same account.
    // LinkedIn signs the member in on its own page and supplies its own member id.
    var code = Guid.NewGuid().ToString("N");
    lock (s)
        s.Add("oauth_codes", JObject.FromObject(new { code, provider = "linkedin", email = (string)q["email"], first_name = (string)q["first_name"], last_name = (string)q["last_name"],
            profile_id = "li-" + ((string)q["email"]).ToLowerInvariant() }));
    return Results.Redirect($"{redirect}{(redirect.Contains('?') ? '&' : '?')}code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
});
app.MapGet("/oauth_success", () => Results.Content("<html><body>Signed in.</body></html>", "text/html"));

app.Map("/socket.io", (RequestDelegate)hub.Accept);
app.Run();

record Req(HttpContext Http, JObject Body, JObject Me, string Key)
{
    public int R(string name) => int.Parse((string)Http.Request.RouteValues[name]);
    public string Q(string name) => string.IsNullOrEmpty(Http.Request.Query[name]) ? null : Http.Request.Query[name].ToString();
    public string S(string name) => (string)Body[name];
    public int Uid => (int)Me["Id"];
    public string Root => $"{Http.Request.Scheme}://{Http.Request.Host}";
}
