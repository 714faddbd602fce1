using System.Text.Json.Serialization;
using Seltabex.Display.Models;

namespace Seltabex.Display.Models;

public sealed class InstrumentCardSetting
{
    /// <summary>Typenavnet — se <see cref="InstrumentCardType"/>.</summary>
    public string Type { get; set; } = "";
    /// <summary>
    /// Enabled defaults to false here. CreateDefault and the append step set it to true.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Hvilken batterikreds, vejrstation eller lignende kortet viser.</summary>
    public string? Ref { get; set; }

    /// <summary>S, M, L, XL eller FILL — se <see cref="CardSizeCodes"/>.</summary>
    public string? Size { get; set; }

    /// <summary>Null, <see cref="InstrumentPages.MainId"/> eller Id'et på en side.</summary>
    public string? Page { get; set; }

    /// <summary>Sidens navn — kun på sideindgange.</summary>
    public string? Name { get; set; }

    /// <summary><see cref="InstrumentPages.Colors"/>'s nøgler. Tomt er standarden.</summary>
    public string? Color { get; set; }

    /// <summary>Kortets identitet — se <see cref="InstrumentCardIds"/>.</summary>
    public string? Id { get; set; }
}
