/*
 * Declares two contracts: ILogger writes objects at error, log and debug level, and IErrorTracker
 * records exceptions with context and user data.
 */
namespace rallavio;

public interface ILogger
{
    void Error(object obj);
    void Log(object obj);
    void Debug(object obj);
}

public interface IErrorTracker
{
    void LogException(Exception e, string where);
    void LogException(Exception e, bool report = true, IDictionary<string, string> data = null);
    void SetUserIdentifier(string id);
    void AddExtraData(string key, string value);
}
