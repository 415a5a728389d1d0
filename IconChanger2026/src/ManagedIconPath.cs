/*
 * Names managed icon copies from an identity string and the source file's contents.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IconChanger2026;

internal static class ManagedIconPath
{
    public static string For(string folder, string identity, string sourcePath, string extension = ".ico")
    {
        Directory.CreateDirectory(folder);
        // Each part keeps 16 hex characters of its SHA-256 digest, so changed file bytes give a
        // new name.
        var identityHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).Substring(0, 16);
        var contentHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath))).Substring(0, 16);
        return Path.Combine(folder, identityHash + "-" + contentHash + extension);
    }
}
