using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace rallavio.Util;

/// <summary>
/// The app's texts, read from Resources/Strings/{language}.json in the assembly. A language
/// without a file, or a key missing from it, falls back to English; an unknown key gives itself.
/// </summary>
public static class MessageUtil
{
    static readonly ConcurrentDictionary<string, Dictionary<string, string>> tables = new();

    public static string getValue(string key)
    {
        return Find(key, AppUtil.Locale()) ?? key;
    }

    internal static string Find(string key, string language)
    {
        string text = null;
        if (language != null && Table(language)?.TryGetValue(key, out text) == true) return text;
        return Table("en").TryGetValue(key, out text) ? text : null;
    }

    static Dictionary<string, string> Table(string language)
    {
        return tables.GetOrAdd(language, lang =>
        {
            using var stream = typeof(MessageUtil).Assembly.GetManifestResourceStream("rallavio.Strings." + lang + ".json");
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        });
    }
}
