// Stands in for the backend's database: JSON collections in memory, seeded from seed.json.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvnezaServer;

public class Fail : Exception
{
    public int Status;
    public JObject Body;
    public Fail(int status, string error, object extra = null) : base(error)
    {
        Status = status;
        Body = extra == null ? new JObject() : JObject.FromObject(extra);
        Body["error"] = error;
    }
}

public class Store
{
    public readonly JObject Db;

    public Store(string path) => Db = Parse(File.ReadAllText(path));

    public static JObject Parse(string text) => JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

    public static DateTimeOffset T(JToken t) => DateTimeOffset.Parse((string)t, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);

    public static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    public JArray this[string name] => (JArray)(Db[name] ??= new JArray());

    public IEnumerable<JObject> All(string name) => this[name].Cast<JObject>();

    public IEnumerable<JObject> Where(string name, string key, int value) => All(name).Where(o => (int?)o[key] == value);

    public JObject Find(string name, int id, string key = "id") => Where(name, key, id).FirstOrDefault();

    public JObject Get(string name, int id, string key = "id") => Find(name, id, key) ?? throw new Fail(404, name + " " + id + " not found");

    public int NextId(string name, string key = "id") => All(name).Select(o => (int?)o[key] ?? 0).DefaultIfEmpty(0).Max() + 1;

    public JObject Add(string name, JObject item)
    {
        this[name].Add(item);
        return item;
    }

    public JObject Add(string name, object item, string key = "id")
    {
        var o = JObject.FromObject(item);
        o[key] = NextId(name, key);
        return Add(name, o);
    }

    public void Remove(string name, Func<JObject, bool> match)
    {
        foreach (var o in All(name).Where(match).ToList())
            o.Remove();
    }

    public static string Now => DateTime.UtcNow.ToString("o");

    public static long Unix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public void Touch(int eventId, params string[] segments)
    {
        var updates = (JObject)(Db["updates"] ??= new JObject());
        var ev = (JObject)(updates[eventId.ToString()] ??= new JObject());
        foreach (var segment in segments.Append("Date_Updated"))
            ev[segment] = Now;
    }

    public static JObject Without(JObject o, params string[] keys)
    {
        var copy = (JObject)o.DeepClone();
        foreach (var key in keys)
            copy.Remove(key);
        return copy;
    }

    public static string Json(object o) => JsonConvert.SerializeObject(o);
}
