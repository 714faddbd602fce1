using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>
/// Unit defaults to empty and Detail to null, so simple readings can omit both.
/// </summary>
public sealed record CompactReading(string Label, string Value, string Unit = "", string? Detail = null);

public interface IInstrumentCard
{
    void Refresh(LiveDataStore store);

    // Compact form of the card; null when the card has none.
    CompactReading? Compact => null;
}

public sealed record LayoutPreviewBox(
    int Column, int Row, int Width, int Height,
    string Label, CardIcon Icon);
