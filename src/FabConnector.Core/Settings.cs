using System;
using System.IO;
using Newtonsoft.Json;

namespace FabConnector;

public static class AppInfo
{
    /// <summary>
    /// Part of UserFolder's path; changing it changes where saved sign-ins and history are looked
    /// for.
    /// </summary>
    public const string Name = "FabConnector";

    // The connector carries its own version rather than the app's.
    public const string Version = "v0.25";

    /// <summary>
    /// The connector's identity for the release contract: the word and the version.
    /// </summary>
    public static string ConnectorId => "fabconnector/" + Version.TrimStart('v');

    /// <summary>
    /// The folder the connector keeps its own files in: saved codes, send history and by default
    /// the outputs. LocalApplicationData and not the roaming one, so none of it travels between
    /// machines.
    /// </summary>
    public static string UserFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TorteVo", Name);
}

/// <summary>
/// The connector's settings, read from appsettings.json beside the program.
/// </summary>
public sealed class AppSettings
{
    [JsonProperty("TorteVo")] public TorteVoSettings TorteVo { get; set; } = new();
    [JsonProperty("Export")] public ExportSettings Export { get; set; } = new();
    [JsonProperty("Sds2")] public Sds2Settings Sds2 { get; set; } = new();
    [JsonProperty("Connector")] public ConnectorSettings Connector { get; set; } = new();

    public static AppSettings Load()
    {
        // Read from the program's own folder, not the current directory.
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        try
        {
            // A missing file gives all defaults, and so does one that can't be read, with a
            // warning. A section left out of the file keeps its initialised default.
            if (!File.Exists(path)) return new AppSettings();
            return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Logger.Warn("appsettings.json could not be read, using defaults: " + ex.Message);
            return new AppSettings();
        }
    }
}

public sealed class TorteVoSettings
{
    /// <summary>
    /// With no settings file the connector targets the development address.
    /// </summary>
    [JsonProperty("Environment")] public string Environment { get; set; } = "Development";
    [JsonProperty("ProductionUrl")] public string ProductionUrl { get; set; } = "";
    [JsonProperty("DevelopmentUrl")] public string DevelopmentUrl { get; set; } = "http://127.0.0.1:8000";

    /// <summary>Wins over the Environment choice. Takes no trailing slash.</summary>
    [JsonProperty("BaseUrl")] public string BaseUrl { get; set; } = "";

    [JsonIgnore]
    public bool IsDevelopment => Environment?.Trim().StartsWith("Dev", StringComparison.OrdinalIgnoreCase) == true;

    [JsonIgnore]
    public string ResolvedBaseUrl
    {
        get
        {
            // BaseUrl wins over the Environment choice when it is filled in.
            if (!string.IsNullOrWhiteSpace(BaseUrl)) return BaseUrl.Trim();
            // Production with an empty ProductionUrl resolves to "", which TargetDescription
            // reports as sending disabled.
            return ((IsDevelopment ? DevelopmentUrl : ProductionUrl) ?? "").Trim();
        }
    }

    /// <summary>Shown on the connector's own screen, so the target is never a guess.</summary>
    [JsonIgnore]
    public string TargetDescription
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(BaseUrl)) return ResolvedBaseUrl + "  (BaseUrl override)";
            var url = ResolvedBaseUrl.Length == 0 ? "not configured: sending is disabled" : ResolvedBaseUrl;
            return (IsDevelopment ? "Development" : "Production") + " — " + url;
        }
    }
}

public sealed class ExportSettings
{
    /// <summary>
    /// Where every release is written: one folder per job under it. Left empty it is the output
    /// folder under AppInfo.UserFolder; a relative path is taken from the program's folder.
    /// </summary>
    [JsonProperty("OutputDirectory")] public string OutputDirectory { get; set; } = "";

    [JsonIgnore]
    public string ResolvedOutputDirectory
    {
        get
        {
            var output = (OutputDirectory ?? "").Trim();
            if (output.Length == 0) return Path.Combine(AppInfo.UserFolder, "output");
            // A relative path is taken from the program's folder, not the current directory.
            return Path.IsPathRooted(output) ? output : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, output));
        }
    }

    [JsonIgnore]
    public string LogDirectory => Path.Combine(ResolvedOutputDirectory, "logs");
}

public sealed class Sds2Settings
{
    [JsonProperty("DataDirectory")] public string DataDirectory { get; set; } = "";
    [JsonProperty("BinDirectory")] public string BinDirectory { get; set; } = "";
}

public sealed class ConnectorSettings
{
    [JsonProperty("CheckForUpdates")] public bool CheckForUpdates { get; set; } = true;

    /// <summary>The version file to check; left empty the default one is used.</summary>
    [JsonProperty("UpdateUrl")] public string UpdateUrl { get; set; } = "";
    /// <summary>
    /// A blank value falls back to the default version file.
    /// </summary>
    [JsonIgnore] public string ResolvedUpdateUrl =>
        string.IsNullOrWhiteSpace(UpdateUrl) ? "https://downloads.example/fabconnector/latest.json" : UpdateUrl.Trim();

    /// <summary>Cap handled shapes in per-model tests. 0 = no cap.</summary>
    [JsonProperty("MaxMembersForTest")] public int MaxMembersForTest { get; set; } = 0;
}

/// <summary>
/// The hosted version file the update check reads.
/// </summary>
public sealed class LatestVersion
{
    [JsonProperty("version")] public string Version { get; set; } = "";
    [JsonProperty("minimum")] public string Minimum { get; set; } = "";
    [JsonProperty("url")] public string Url { get; set; } = "";
    [JsonProperty("size")] public long Size { get; set; }
    [JsonProperty("sha256")] public string Sha256 { get; set; } = "";
    [JsonProperty("interactive")] public bool Interactive { get; set; }
    [JsonProperty("notes")] public string Notes { get; set; } = "";
}

/// <summary>
/// An update somebody is offered, with the version file it came from.
/// </summary>
public sealed class UpdateOffer
{
    public UpdateOffer(LatestVersion latest, bool required)
    {
        Latest = latest;
        Required = required;
    }

    public LatestVersion Latest { get; }

    /// <summary>
    /// What is shown for it and written into the log, "v" then the number.
    /// </summary>
    public string Version => "v" + Updates.Normalize(Latest.Version);

    /// <summary>
    /// Whether the update is required.
    /// </summary>
    public bool Required { get; }
}

/// <summary>
/// The update check: reads the version file the settings name and offers what is newer than this
/// connector.
/// </summary>
public static class Updates
{
    /// <summary>
    /// One shared client; a request over 20 seconds throws, and Check catches that.
    /// </summary>
    static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The bare number of a version, "v0.25" and " 0.25 " both "0.25".</summary>
    public static string Normalize(string version) => (version ?? "").Trim().TrimStart('v', 'V').Trim();

    /// <summary>
    /// The update to offer, or null when this is the newest version or the version file can't be
    /// read: a failed check is logged and never stops the connector.
    /// </summary>
    public static async System.Threading.Tasks.Task<UpdateOffer?> Check(ConnectorSettings settings)
    {
        try
        {
            var latest = JsonConvert.DeserializeObject<LatestVersion>(await Http.GetStringAsync(settings.ResolvedUpdateUrl));
            // An update is offered only when it is strictly newer. A version file whose version
            // isn't a number compares as older, so nothing is offered.
            if (latest == null || Compare(latest.Version, AppInfo.Version) <= 0) return null;
            // Below the minimum, this version may no longer be used.
            var required = Normalize(latest.Minimum).Length > 0 && Compare(AppInfo.Version, latest.Minimum) < 0;
            var offer = new UpdateOffer(latest, required);
            Logger.Info($"Update {offer.Version} offered" + (required ? " (required)." : "."));
            return offer;
        }
        catch (Exception ex)
        {
            Logger.Warn("Update check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Part by part, as numbers: 0.25 is newer than 0.3. A version that isn't a number is never newer.</summary>
    static int Compare(string a, string b)
    {
        // The first argument is checked first, so when neither is a number the result is -1.
        if (!Version.TryParse(Pad(Normalize(a)), out var x)) return -1;
        if (!Version.TryParse(Pad(Normalize(b)), out var y)) return 1;
        return x.CompareTo(y);
    }

    /// <summary>
    /// Version.TryParse needs at least two parts, so "1" becomes "1.0".
    /// </summary>
    static string Pad(string v) => v.IndexOf('.') >= 0 ? v : v + ".0";
}
