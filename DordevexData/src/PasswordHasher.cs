/*
 * Hash produces a self-describing "pbkdf2$iter$salt$key" string. Verify splits that string and
 * recomputes with the stored iteration count, salt and key length, so hashes made with other
 * settings still verify.
 */
using System.Security.Cryptography;

namespace Dordevex.Data;

/// <summary>
/// Hash de contraseñas y PINs con PBKDF2 (SHA-256, sal aleatoria). Se guarda como
/// "pbkdf2$iteraciones$sal$hash" en Base64; nunca el texto plano.
/// </summary>
public static class PasswordHasher
{
    private const int Iteraciones = 100_000;
    private const int LargoSal = 16;
    private const int LargoHash = 32;

    public static string Hash(string plain)
    {
        // A fresh random salt each time, so the same password never hashes to the same string
        // twice.
        var sal = RandomNumberGenerator.GetBytes(LargoSal);
        var hash = Rfc2898DeriveBytes.Pbkdf2(plain, sal, Iteraciones, HashAlgorithmName.SHA256, LargoHash);
        return $"pbkdf2${Iteraciones}${Convert.ToBase64String(sal)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string plain, string hash)
    {
        // A null hash becomes "", which fails the four-part check and returns false.
        var partes = (hash ?? "").Split('$');
        if (partes.Length != 4 || partes[0] != "pbkdf2" || !int.TryParse(partes[1], out var iter)) return false;
        try
        {
            var sal = Convert.FromBase64String(partes[2]);
            var esperado = Convert.FromBase64String(partes[3]);
            // The derived length follows the stored key, not LargoHash.
            var calculado = Rfc2898DeriveBytes.Pbkdf2(plain ?? "", sal, iter, HashAlgorithmName.SHA256, esperado.Length);
            // The comparison takes the same time however many bytes match.
            return CryptographicOperations.FixedTimeEquals(calculado, esperado);
        }
        catch (FormatException) { return false; }
    }
}
