/*
 * Turns DER certificate bytes into a lowercase SHA-256 hex fingerprint and shortens fingerprints
 * for display.
 */
using System.Security.Cryptography;

namespace Fenlelix.Contracts;

public static class CertPin
{
    public static string Sha256(byte[] der)
    {
        return Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant();
    }

    public static string Short(string fingerprint)
    {
        // Builds four space-joined four-character groups; any group past a short input's end stays
        // empty.
        return string.Join(' ', Enumerable.Range(0, 4).Select(i =>
            fingerprint.Length >= (i + 1) * 4 ? fingerprint.Substring(i * 4, 4) : ""));
    }
}
