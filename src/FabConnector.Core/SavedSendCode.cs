using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace FabConnector;

/// <summary>
/// A send code the person has used, kept on this machine: the code they entered, and the
/// company it is for.
/// </summary>
public sealed class SavedSendCode
{
    [JsonProperty("code")] public string Code { get; set; } = "";
    [JsonProperty("company_id")] public string CompanyId { get; set; } = "";
    [JsonProperty("company_name")] public string CompanyName { get; set; } = "";
}

/// <summary>
/// The send codes this connector has seen per connection, kept in a file protected to this
/// Windows user.
/// </summary>
public static class SavedSendCodes
{
    /// <summary>
    /// Changing these bytes makes every existing file fail to unprotect, so Load logs a warning and
    /// returns no codes.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorteVo.FabConnector.send-codes/1");
    static string Folder => AppInfo.UserFolder;

    static string FileFor(string baseUrl)
    {
        using var sha = SHA256.Create();
        var id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
            baseUrl.TrimEnd('/').ToLowerInvariant()))).Replace("-", "").Substring(0, 16);
        return Path.Combine(Folder, $"send-codes-{id}.dat");
    }

    /// <summary>
    /// Never throws. A missing, unreadable or "null" file gives an empty list.
    /// </summary>
    public static List<SavedSendCode> Load(string baseUrl)
    {
        try
        {
            var path = FileFor(baseUrl);
            if (!File.Exists(path)) return new List<SavedSendCode>();
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<List<SavedSendCode>>(Encoding.UTF8.GetString(plain)) ?? new();
        }
        catch (Exception ex)
        {
            Logger.Warn("Saved company codes could not be read; they'll need entering again. (" + ex.GetType().Name + ")");
            return new List<SavedSendCode>();
        }
    }

    /// <summary>Remember a resolved code, newest first, one per company.</summary>
    public static void Remember(string baseUrl, SavedSendCode code)
    {
        // Dropping any entry for the same company before inserting at index 0 keeps the list
        // newest first and one per company.
        var all = Load(baseUrl).Where(c => c.CompanyId != code.CompanyId).ToList();
        all.Insert(0, code);
        Save(baseUrl, all);
    }

    /// <summary>Forget one code.</summary>
    public static void Forget(string baseUrl, string code)
    {
        var all = Load(baseUrl).Where(c => !string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)).ToList();
        Save(baseUrl, all);
    }

    static void Save(string baseUrl, List<SavedSendCode> codes)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(codes)),
                Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FileFor(baseUrl), protectedBytes);
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, so callers cannot tell the save was lost.
            Logger.Warn("Could not save company codes: " + ex.Message);
        }
    }
}
