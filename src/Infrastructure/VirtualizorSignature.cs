using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;

/// <summary>The panel's canonical authentication: a fresh eight-character salt beside the MD5 of
/// the password and that salt, both lowercase.</summary>
internal static class VirtualizorSignature
{
    /// <summary>
    /// 36 lowercase letters and digits, so each salt character is one UTF-8 byte.
    /// </summary>
    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>The salt's exact length.</summary>
    public const int SaltLength = 8;

    /// <summary>Signs with a fresh salt.</summary>
    public static string Create(string password)
        => Create(password, RandomNumberGenerator.GetString(Alphabet, SaltLength));

    /// <summary>Deterministic, for tests: the string is then byte-choosable.</summary>
    public static string Create(string password, string salt)
    {
        var digest = MD5.HashData(Encoding.UTF8.GetBytes(password + salt));
        // An 8-character salt followed by 32 lowercase hex digits of the 16-byte digest gives 40
        // characters.
        return salt + Convert.ToHexString(digest).ToLowerInvariant();
    }
}
