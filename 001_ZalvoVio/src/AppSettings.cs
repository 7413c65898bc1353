#nullable enable

namespace ZalvoVio;

/// <summary>
/// App configuration: home and login addresses, version check, and installer download URLs.
/// </summary>
internal static class AppSettings
{
    public const string HomeUrl = "https://app.example/";

    public const string FixedServerUrl = "https://app.example/login";

    public const string VersionCheckUrl = "https://app.example/site/downloads/version-windows.json";

    public const string ExeDownloadUrl = "https://app.example/site/downloads/OnCloud-Setup.exe";

    /// <summary>
    /// VersionCode is the number used for comparison; VersionName is the text shown in the title
    /// bar.
    /// </summary>
    public const int VersionCode = 9;
    public const string VersionName = "1.0.8";
}
