/*
 * Declares three contracts for modules: station identity and data root, a string key-value store,
 * and an info and warning log.
 */
namespace HamCommandCenter.Modules;

public interface IStationInfo
{
    string MyCall { get; }

    string MyGrid { get; }

    string DataRoot { get; }

    string UserAgent { get; }
}

public interface IModuleStore
{
    /// <summary>
    /// The fallback parameter is optional, so a caller that omits it passes an empty string.
    /// </summary>
    string Get(string key, string fallback = "");

    void Set(string key, string value);
}

public interface IModuleLog
{
    void Info(string text);

    void Warn(string text);
}
