/*
 * Immutable record holding display-ready text, pricing and validity dates for one chart pack row.
 */
namespace Seltabex.Display.ViewModels;

public sealed record ChartPackRow(
    string Country,
    string Name,
    string StatusText,
    string DetailText,
    string DownloadText,
    bool IsActive,
    int DaysLeft,
    bool ShowButton,
    string ButtonText,
    int PriceMinor,
    string Currency,
    DateTime ValidUntilIfBoughtNow,
    DateTime? ActiveUntil,
    string AboutText = "")
{
    /// <summary>
    /// True only when DownloadText holds at least one character.
    /// </summary>
    public bool HasDownloadText => DownloadText.Length > 0;
}
