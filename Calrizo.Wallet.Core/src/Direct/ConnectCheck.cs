using System.Security.Cryptography;
using System.Text;

namespace Calrizo.Wallet.Direct;

/// <summary>
/// The short, readable code a visitor can compare on the page instead of the long
/// session string.
/// </summary>
public static class ConnectCheck
{
    const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // no 0/O, no 1/I/L

    /// <summary>
    /// The 4-character code for this session: a pure function of the session value.
    /// </summary>
    public static string Compute(string session)
    {
        // Changing this prefix changes every code, so both sides comparing codes must use the same
        // one.
        string seed = "CALRIZO-CHECK-1:" + session;
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));

        // One character from each of the first four octets of the hash.
        return string.Create(4, bytes, (chars, bytes) =>
        {
            // Each byte picks modulo 31; for example, byte 200 gives index 14, 'R'.
            for (int i = 0; i < chars.Length; i++)
                chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        });
    }
}
