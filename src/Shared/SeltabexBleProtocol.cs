using System.Security.Cryptography;
using System.Text;

namespace Seltabex.Shared;

/// <summary>
/// Det app og boks siger til hinanden over bluetooth: JSON-beskeder skrevet i stykker på Rx og
/// sendt tilbage som notifikationer på Tx. Koden på boksen bliver til en nøgle; begge sider beviser
/// med HMAC over begge nonces at de kender den, og får samme sessionsnøgle. Uden kode mødes de med
/// ECDH (P-256). Personlige ting (wifi-password, login) forsegles med AES-GCM under sessionsnøglen.
/// </summary>
public static class SeltabexBleProtocol
{
    /// <summary>Nøglen fra koden på boksen: kun bogstaver og cifre, små bogstaver, strakt med PBKDF2-SHA256.</summary>
    public static byte[] KeyFromCode(string code)
    {
        var clean = new string(code.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return Rfc2898DeriveBytes.Pbkdf2(clean, Encoding.UTF8.GetBytes("seltabex-ble-code"), 100_000, HashAlgorithmName.SHA256, 32);
    }

    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>Et nyt P-256-nøglepar; den offentlige del som base64 SubjectPublicKeyInfo.</summary>
    public static (ECDiffieHellman Key, string PublicKey) NewKeyPair()
    {
        var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (key, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Appens bevis for at den kender koden.</summary>
    public static string ClientProof(byte[] key, string boxNonce, string appNonce) => Proof(key, "app", boxNonce, appNonce);

    /// <summary>Boksens bevis for at den kender koden.</summary>
    public static string BoxProof(byte[] key, string boxNonce, string appNonce) => Proof(key, "box", boxNonce, appNonce);

    private static string Proof(byte[] key, string who, string boxNonce, string appNonce)
        => Convert.ToBase64String(Mac(key, "seltabex-ble-proof|" + who, boxNonce, appNonce));

    /// <summary>Sammenligner to beviser i konstant tid.</summary>
    public static bool ProofEquals(string received, string expected)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(received), Encoding.UTF8.GetBytes(expected));

    /// <summary>Sessionsnøglen efter godkendelse med koden.</summary>
    public static byte[] SessionKey(byte[] key, string boxNonce, string appNonce)
        => Mac(key, "seltabex-ble-session", boxNonce, appNonce);

    /// <summary>Sessionsnøglen uden kode: ECDH mellem eget nøglepar og den andens offentlige nøgle,
    /// bundet til begge nonces med HMAC-SHA256.</summary>
    public static byte[] OpenSessionKey(ECDiffieHellman mine, string otherPublicKey, string boxNonce, string appNonce)
    {
        using var theirs = ECDiffieHellman.Create();
        theirs.ImportSubjectPublicKeyInfo(Convert.FromBase64String(otherPublicKey), out _);
        var master = mine.DeriveKeyFromHash(theirs.PublicKey, HashAlgorithmName.SHA256);
        return Mac(master, "seltabex-ble-open", boxNonce, appNonce);
    }

    private static byte[] Mac(byte[] key, string label, string boxNonce, string appNonce)
        => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(label + "|" + boxNonce + "|" + appNonce));

    /// <summary>Forsegler tekst: base64 af nonce (12) + krypteret tekst + tag (16), AES-GCM.</summary>
    public static string Encrypt(byte[] key, string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var sealedBytes = new byte[12 + data.Length + 16];
        var nonce = sealedBytes.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, data, sealedBytes.AsSpan(12, data.Length), sealedBytes.AsSpan(12 + data.Length));
        return Convert.ToBase64String(sealedBytes);
    }

    /// <summary>Åbner en forseglet tekst; <see langword="null"/> hvis den ikke er forseglet med denne nøgle.</summary>
    public static string? Decrypt(byte[] key, string sealedText)
    {
        try
        {
            var sealedBytes = Convert.FromBase64String(sealedText);
            if (sealedBytes.Length < 28) return null;
            var plain = new byte[sealedBytes.Length - 28];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(12, plain.Length), sealedBytes.AsSpan(12 + plain.Length), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }

    /// <summary>Deler en besked i stykker på højst <paramref name="size"/> bytes (UTF-8).</summary>
    public static IEnumerable<byte[]> Split(string json, int size)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        for (var i = 0; i < bytes.Length; i += size)
            yield return bytes[i..Math.Min(i + size, bytes.Length)];
    }

    /// <summary>
    /// Samler stykkerne igen: giver hele beskeden tilbage når et helt JSON-objekt er modtaget
    /// (klammerne går op uden for strenge), ellers <see langword="null"/>.
    /// </summary>
    public sealed class Reassembler
    {
        private readonly List<byte> _buffer = [];
        private int _scanned, _depth;
        private bool _inString, _escape;

        public string? Add(byte[] chunk)
        {
            _buffer.AddRange(chunk);
            for (; _scanned < _buffer.Count; _scanned++)
            {
                var b = _buffer[_scanned];
                if (_depth == 0 && b != (byte)'{')
                {
                    _buffer.RemoveAt(_scanned--);   // intet uden for et objekt
                    continue;
                }
                if (_inString)
                {
                    if (_escape) _escape = false;
                    else if (b == (byte)'\\') _escape = true;
                    else if (b == (byte)'"') _inString = false;
                    continue;
                }
                if (b == (byte)'"') _inString = true;
                else if (b is (byte)'{' or (byte)'[') _depth++;
                else if (b is (byte)'}' or (byte)']' && --_depth == 0)
                {
                    var text = Encoding.UTF8.GetString(_buffer.GetRange(0, _scanned + 1).ToArray());
                    _buffer.RemoveRange(0, _scanned + 1);
                    _scanned = 0;
                    return text;
                }
            }
            return null;
        }
    }
}
