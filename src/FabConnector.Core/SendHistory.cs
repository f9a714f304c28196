using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace FabConnector;

/// <summary>
/// One item this place has sent: what the send said about it, plus what the server last said
/// about where it got to, which comes back on each check the connector makes of it.
/// </summary>
public sealed class SentModel
{
    [JsonProperty("submission_id")] public string SubmissionId { get; set; } = "";
    /// <summary>The send code it went over.</summary>
    [JsonProperty("via_code")] public string? ViaCode { get; set; }
    [JsonProperty("own")] public bool Own { get; set; }
    [JsonProperty("job")] public string Job { get; set; } = "";
    [JsonProperty("label")] public string Label { get; set; } = "";
    [JsonProperty("purpose")] public string Purpose { get; set; } = "";
    [JsonProperty("system")] public string System { get; set; } = "";
    [JsonProperty("recipient")] public string Recipient { get; set; } = "";
    [JsonProperty("recipient_company_id")] public string RecipientCompanyId { get; set; } = "";
    [JsonProperty("pieces")] public int Pieces { get; set; }
    [JsonProperty("files")] public int Files { get; set; }
    [JsonProperty("sent_at")] public DateTime SentAtUtc { get; set; }
    [JsonProperty("status")] public string Status { get; set; } = "";
    [JsonProperty("status_text")] public string StatusText { get; set; } = "";
    [JsonProperty("release_status")] public string? ReleaseStatus { get; set; }
    [JsonProperty("can_withdraw")] public bool CanWithdraw { get; set; }
    [JsonProperty("project_id")] public string? ProjectId { get; set; }
    [JsonProperty("release_id")] public string? ReleaseId { get; set; }
    [JsonProperty("final")] public bool IsFinal { get; set; }
    /// <summary>When the server last said where this got to, so the list can say how current it is.</summary>
    [JsonProperty("checked_at")] public DateTime? CheckedAtUtc { get; set; }

    /// <summary>
    /// The status fields are always overwritten with what the server says. Recipient and Files
    /// change only when the server gives a name or a count above zero; otherwise the values from
    /// the send stay.
    /// </summary>
    public void Apply(SubmissionInfo s)
    {
        Status = s.Status;
        ReleaseStatus = s.ReleaseStatus;
        StatusText = s.StatusText;
        CanWithdraw = s.CanWithdraw;
        ProjectId = s.ProjectId;
        ReleaseId = s.ReleaseId;
        IsFinal = s.IsFinal;
        if (!string.IsNullOrWhiteSpace(s.RecipientCompanyName)) Recipient = s.RecipientCompanyName!;
        if (s.FilesTotal > 0) Files = s.FilesTotal;
        CheckedAtUtc = DateTime.UtcNow;
    }
}

/// <summary>
/// What this connector has sent, per connection and per signed-in person, in a file under the
/// connector's folder protected to their Windows account.
/// </summary>
public static class SendHistory
{
    /// <summary>
    /// An extra input to the Windows data protection, different from the session's. Changing it
    /// leaves every saved history unreadable, and Load then returns an empty list.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorteVo.FabConnector.history/1");
    /// <summary>
    /// One lock for every history file, so loads and saves in this process never overlap.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>More than this and the oldest are dropped rather than kept forever.</summary>
    public const int Keep = 500;

    static string FileFor(string baseUrl, string identity)
    {
        using var sha = SHA256.Create();
        // The first 16 hex characters of the SHA-256 of the lower-cased address, without its
        // trailing slash, plus "|" and the lower-cased identity. The same connection and person
        // always map to the same file, whatever the case or trailing slash.
        var id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
            baseUrl.TrimEnd('/').ToLowerInvariant() + "|" + identity.ToLowerInvariant()))).Replace("-", "").Substring(0, 16);
        return Path.Combine(AppInfo.UserFolder, $"history-{id}.dat");
    }

    public static List<SentModel> Load(string baseUrl, string identity)
    {
        // Without both an address and an identity there is no file: Load returns an empty list and
        // Save does nothing.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(identity)) return new();
        lock (Gate)
        try
        {
            var path = FileFor(baseUrl, identity);
            if (!File.Exists(path)) return new List<SentModel>();
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            // A JSON null gives an empty list. Entries come back newest first.
            return (JsonConvert.DeserializeObject<List<SentModel>>(Encoding.UTF8.GetString(plain)) ?? new())
                .OrderByDescending(m => m.SentAtUtc).ToList();
        }
        catch (Exception ex)
        {
            Logger.Warn("Send history could not be read: " + ex.GetType().Name + ": " + ex.Message);
            return new List<SentModel>();
        }
    }

    public static void Save(string baseUrl, string identity, IEnumerable<SentModel> models)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(identity)) return;
        lock (Gate)
        try
        {
            Directory.CreateDirectory(AppInfo.UserFolder);
            // Only the newest Keep entries are written; older ones are dropped here.
            var kept = models.OrderByDescending(m => m.SentAtUtc).Take(Keep).ToList();
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(kept)), Entropy, DataProtectionScope.CurrentUser);
            // Written in whole and swapped in, so a write that is cut off leaves the last good copy.
            var path = FileFor(baseUrl, identity);
            File.WriteAllBytes(path + ".tmp", protectedBytes);
            // File.Replace needs the destination to exist, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
            else File.Move(path + ".tmp", path);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the caller is not told.
            Logger.Warn("Send history could not be saved: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
