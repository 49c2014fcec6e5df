/*
 * Returns a bridge token kept in a text file under a fixed "ZenbeLia/bridge" folder inside the
 * given app-data root, creating the folder as needed. A stored token is reused if it is long
 * enough; otherwise a new random token is written over the file. Marking the file hidden is best
 * effort.
 */
using System.Security.Cryptography;

namespace EvdeTix.Desktop.Automation;

public sealed record BridgeCredential(string Token, string Path);

public static class BridgeCredentialStore
{
    public static BridgeCredential LoadOrCreate(string stationAppDataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationAppDataRoot);
        var bridgeRoot = System.IO.Path.Combine(
            stationAppDataRoot,
            "ZenbeLia",
            "bridge");
        Directory.CreateDirectory(bridgeRoot);
        var tokenPath = System.IO.Path.Combine(bridgeRoot, "bridge-token.txt");
        if (File.Exists(tokenPath))
        {
            var existing = File.ReadAllText(tokenPath).Trim();
            // Stored text shorter than 40 characters after trimming is replaced with a new token.
            if (existing.Length >= 40)
            {
                return new BridgeCredential(existing, tokenPath);
            }
        }

        // 32 random bytes give 44 Base64 characters with one '=' pad. Dropping the pad leaves 43
        // URL-safe characters, which passes the length check above on later loads.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        File.WriteAllText(tokenPath, token);

        try
        {
            File.SetAttributes(
                tokenPath,
                File.GetAttributes(tokenPath) | FileAttributes.Hidden);
        }
        catch
        {
            // A hidden file must never prevent the owner from running.
        }

        return new BridgeCredential(token, tokenPath);
    }
}
