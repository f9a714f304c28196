using System;
using System.Security.Cryptography;
using System.Text;

namespace FabConnector;

/// <summary>
/// An id for a copy the model gives none of its own: the same system, job, mark and ordinal give
/// the same id on every read, so a copy keeps its id from one release to the next.
/// </summary>
public static class DerivedIds
{
    public static string For(string system, string job, string mark, string ordinal)
    {
        using var sha = SHA256.Create();
        // Marks that differ only in capitals are one mark to the readers, so they are one here too.
        var key = string.Join("|", system, job.Trim(), mark.Trim(), ordinal).ToLowerInvariant();
        var bytes = new byte[16];
        Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), bytes, 16);
        // Name-based (version 5 layout), so it reads as the GUID it stands in for.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        // The Guid constructor keeps byte 8 as it is, so its top bits 10 make the fourth group
        // start with 8, 9, a or b.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes).ToString();
    }
}
