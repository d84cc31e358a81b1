// Stands in for the live-voting socket.io server: Engine.IO 4 over a WebSocket, namespace /livevoting.
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvnezaServer;

public class LiveVotingHub(Store s)
{
    private const string Ns = "/livevoting";
    private readonly List<Client> clients = new();

    private class Client
    {
        public WebSocket Socket;
        public string Voter;
        public readonly HashSet<int> Rooms = new();
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    public async Task Accept(HttpContext http)
    {
        // Only the WebSocket transport is served: a plain HTTP request, which a socket.io server
        // would answer with long polling, gets 400 here.
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = 400;
            return;
        }
        var c = new Client { Socket = await http.WebSockets.AcceptWebSocketAsync(), Voter = Guid.NewGuid().ToString("N") };
        Identify(c, http.Request.Query["token"]);
        lock (clients)
            clients.Add(c);
        await Send(c, "0" + JsonConvert.SerializeObject(new { sid = c.Voter, upgrades = Array.Empty<string>(), pingInterval = 25000, pingTimeout = 20000, maxPayload = 1000000 }));
        // Pings go out every 25 seconds, but unlike Engine.IO, a missing pong never closes the
        // client; pingTimeout is only announced.
        using var ping = new Timer(_ => _ = Send(c, "2"), null, 25000, 25000);
        var buffer = new byte[8192];
        try
        {
            while (c.Socket.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await c.Socket.ReceiveAsync(buffer, CancellationToken.None);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                await Handle(c, text.ToString());
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            lock (clients)
                clients.Remove(c);
        }
    }

    private void Identify(Client c, string token)
    {
        lock (s)
            if (s.All("sessions").FirstOrDefault(x => token != null && (string)x["key"] == token) is JObject session)
                c.Voter = "user-" + session["user_id"];
    }

    private async Task Handle(Client c, string text)
    {
        if (text == "2")
        {
            await Send(c, "3");
            return;
        }
        if (text.StartsWith("40" + Ns))
        {
            var auth = text.IndexOf('{') is var i and >= 0 ? Store.Parse(text[i..]) : null;
            Identify(c, (string)auth?["token"]);
            await Send(c, $"40{Ns},{JsonConvert.SerializeObject(new { sid = c.Voter })}");
            return;
        }
        // Only text event packets for this namespace reach Answer. A socket.io disconnect (41) or
        // a binary packet is dropped without a reply, so the client stays in its rooms until its
        // socket closes.
        var packet = Regex.Match(text, @"^42" + Ns + @",(\d*)(\[.*\])$", RegexOptions.Singleline);
        if (!packet.Success)
            return;
        var args = JArray.Parse(packet.Groups[2].Value);
        string reply;
        int votingId = (int?)args.ElementAtOrDefault(1) ?? 0;
        lock (s)
            reply = Answer(c, (string)args[0], args);
        if (packet.Groups[1].Value != "")
            await Send(c, $"43{Ns},{packet.Groups[1].Value}[{JsonConvert.ToString(reply)}]");
        if ((string)args[0] == "set_answer" && reply == "success")
            await Push(votingId, "results_update", (v, _) => Results(v));
    }

    private string Answer(Client c, string name, JArray args)
    {
        var voting = s.Find("livevotings", (int?)args.ElementAtOrDefault(1) ?? 0);
        if (voting == null)
            return "unknown live voting";
        switch (name)
        {
            case "join_voting_session":
                c.Rooms.Add((int)voting["id"]);
                return Screen(voting, c.Voter).ToString(Formatting.None);
            case "get_room_settings":
                return JsonConvert.SerializeObject(new { liveVotingId = voting["id"], footer = voting["footer"] });
            case "get_answer":
                return string.Join(", ", Mine(voting, (int?)args.ElementAtOrDefault(2) ?? 0, c.Voter));
            case "set_answer":
                var question = Current(voting);
                if ((bool?)voting["isLive"] != true || (bool?)voting["votingEnabled"] != true || question == null || (int?)args.ElementAtOrDefault(2) != (int)question["id"])
                    return "voting is closed for this question";
                var optionId = (string)args.ElementAtOrDefault(3);
                var value = optionId != null ? (string)question["options"].FirstOrDefault(o => (string)o["id"] == optionId)?["value"] : (string)args.ElementAtOrDefault(4);
                if (string.IsNullOrWhiteSpace(value))
                    return optionId != null ? "unknown option" : "an answer is required";
                bool many = (bool?)question["allow_multiple_text_answers"] == true && optionId == null;
                if (!many)
                    s.Remove("livevoting_answers", a => (int)a["question_id"] == (int)question["id"] && (string)a["voter"] == c.Voter);
                s.Add("livevoting_answers", JObject.FromObject(new { voting_id = (int)voting["id"], question_id = (int)question["id"], voter = c.Voter, value }));
                return "success";
        }
        return "unknown request " + name;
    }

    private JObject Current(JObject voting) => voting["questions"]?.Cast<JObject>().FirstOrDefault(q => (int)q["id"] == ((int?)voting["current_question"] ?? 0));

    private IEnumerable<string> Mine(JObject voting, int questionId, string voter) => s.Where("livevoting_answers", "voting_id", (int)voting["id"])
        .Where(a => (int)a["question_id"] == questionId && (string)a["voter"] == voter).Select(a => (string)a["value"]);

    private JObject Results(JObject voting)
    {
        var question = Current(voting);
        var answers = s.Where("livevoting_answers", "voting_id", (int)voting["id"]).Where(a => (int)a["question_id"] == ((int?)question?["id"] ?? 0)).ToList();
        var results = question?["options"]?.HasValues == true
            ? question["options"].Select(o => new JObject { ["id"] = o["id"], ["value"] = answers.Count(a => (string)a["value"] == (string)o["value"]).ToString(), ["favorite"] = false })
            : answers.Select(a => new JObject { ["id"] = null, ["value"] = a["value"], ["favorite"] = false });
        return new JObject { ["liveVotingId"] = voting["id"], ["resultsVisible"] = voting["resultsVisible"] ?? false, ["results"] = new JArray(results) };
    }

    private JObject Screen(JObject voting, string voter)
    {
        var screen = Results(voting);
        var question = Current(voting);
        screen["votingEnabled"] = voting["votingEnabled"] ?? false;
        screen["isLive"] = (bool?)voting["isLive"] == true && question != null;
        if (question != null)
        {
            var q = (JObject)question.DeepClone();
            q["type"] = q["answer_type"];
            screen["id"] = q["id"];
            screen["question"] = q;
            screen["answer"] = new JArray(Mine(voting, (int)q["id"], voter));
        }
        return screen;
    }

    public void Broadcast(int votingId) => _ = Push(votingId, "screen_update", Screen);

    private async Task Push(int votingId, string name, Func<JObject, string, JObject> payload)
    {
        List<Client> room;
        lock (clients)
            room = clients.Where(x => x.Rooms.Contains(votingId)).ToList();
        foreach (var c in room)
        {
            string json;
            lock (s)
                json = payload(s.Get("livevotings", votingId), c.Voter).ToString(Formatting.None);
            await Send(c, $"42{Ns},[\"{name}\",{JsonConvert.ToString(json)}]");
        }
    }

    private async Task Send(Client c, string packet)
    {
        await c.Gate.WaitAsync();
        try
        {
            if (c.Socket.State == WebSocketState.Open)
                await c.Socket.SendAsync(Encoding.UTF8.GetBytes(packet), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            c.Gate.Release();
        }
    }
}
