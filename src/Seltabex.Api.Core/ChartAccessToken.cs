using System.Text.Json;

namespace Seltabex.Api.Modules.OfficialCharts;

/// <summary>Kortets adgangstoken (fragmentet ct=): en lille JSON med udløbstiden, som kortsiden tjekker.</summary>
public static class ChartAccessToken
{
    public static string Create(DateTime expiresUtc) =>
        JsonSerializer.Serialize(new { exp = new DateTimeOffset(DateTime.SpecifyKind(expiresUtc, DateTimeKind.Utc)).ToUnixTimeSeconds() });
}
