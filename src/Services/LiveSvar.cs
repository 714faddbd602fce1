using System.Text.Json;
namespace Seltabex.Display.Services;

using System.Text.Json;

/// <summary>
/// Adskiller rodens fravær af et navn fra manglende rod (kaldet fejlede helt).
/// </summary>
public sealed class LiveSvar
{
    /// <summary>
    /// Ukendt makes Har and Del answer no or default without reading the default Rod.
    /// </summary>
    public static readonly LiveSvar UkendtKald = new(default) { Ukendt = true };

    public LiveSvar(JsonElement rod) => Rod = rod;

    public bool Ukendt { get; private init; }
    public JsonElement Rod { get; }

    /// <summary>Ugyldig/ikke-objekt-rod svarer her altid nej.</summary>
    public bool Har(string navn) =>
        !Ukendt && Rod.ValueKind == JsonValueKind.Object && Rod.TryGetProperty(navn, out _);

    public T? Del<T>(string navn)
    {
        // A JSON null counts as absent, and a failed deserialization also returns default, so
        // callers cannot tell these apart.
        if (!Har(navn) || !Rod.TryGetProperty(navn, out var del) || del.ValueKind == JsonValueKind.Null)
        {
            return default;
        }
        try { return JsonSerializer.Deserialize<T>(del, ApiClient.JsonOptions); } catch { return default; }
    }
}
