/*
 * Derives a per-server credential: the uppercase hex HMAC-SHA256 of a fixed prefix plus the server
 * id, keyed by a 32-byte random key kept in a local file that is created on first use. The same
 * key and server id always give the same 64-character credential, and different server ids give
 * unrelated ones.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MultiFarm.Core;

/// <summary>Permanent local client identity. Restore a backup of the key file; never generate a replacement.</summary>
public static class ClientIdentity {
    public static string CredentialFor(string serverId) {
        // Only the 32-hex-digit GUID form without hyphens is accepted.
        if (!Guid.TryParseExact(serverId, "N", out _))
            throw new ArgumentException("Invalid server identity.");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SDV-MultiFarm");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "client-identity.key");
        if (!File.Exists(file)) {
            var bytes = RandomNumberGenerator.GetBytes(32);
            var temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".keytmp");
            File.WriteAllBytes(temp, bytes);
            try {
                // Never overwrite an existing identity; concurrent creators must share one key.
                File.Move(temp, file);
            } catch (IOException) when (File.Exists(file)) {
                File.Delete(temp);
            }
        }
        var key = File.ReadAllBytes(file);
        if (key.Length != 32)
            throw new InvalidDataException("Invalid MultiFarm identity file. Restore its backup; do not overwrite it.");
        using var hmac = new HMACSHA256(key);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes("MultiFarm.Lobby.v1/" + serverId)));
    }
}
