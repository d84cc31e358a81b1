namespace rallavio.Util;

public static class LocalizationController
{
    /// <summary>
    /// The text for key in the given language (English when that language has no text), else
    /// defaultValue, or the key itself when defaultValue is empty.
    /// </summary>
    public static string Localize(string key, string defaultValue, string language)
    {
        return MessageUtil.Find(key, language) ?? (string.IsNullOrEmpty(defaultValue) ? key : defaultValue);
    }
}
