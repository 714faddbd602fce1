using System.Security.Cryptography;
using System.Text;

namespace Seltabex.Shared;

/// <summary>
/// Servicekoden, der åbner låsen på enhver båd: seks cifre, der skifter hver dag (UTC).
/// Gårsdagens kode gælder stadig, så en kode givet sent på dagen ikke udløber straks.
/// </summary>
public static class AccessMasterCode
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("SELTABEX-service");

    public static string For(DateTime utcDate)
    {
        var hash = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(utcDate.ToString("yyyy-MM-dd")));
        return (BitConverter.ToUInt32(hash, 0) % 1_000_000).ToString("D6");
    }

    public static bool Matches(string? code)
    {
        code = code?.Trim();
        if (string.IsNullOrEmpty(code)) return false;
        var today = DateTime.UtcNow.Date;
        return code == For(today) || code == For(today.AddDays(-1));
    }
}
