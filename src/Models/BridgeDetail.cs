/*
 * Detail data for one bridge: position, closed flag, status, today's times, warnings, notes,
 * notices, contact details, a disclaimer and sources, plus shared case-insensitive JSON options.
 */
using System.Text.Json;

namespace Seltabex.Display.Models;

/// <summary>
/// Brofaktabladets detaildel.
/// </summary>
public sealed class BridgeDetail
{
    /// <summary>
    /// Shared options that let JSON with any property-name casing bind to these classes; one
    /// instance is reused instead of building new options for each call.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Place { get; init; } = "";
    public double Lat { get; init; }
    public double Lon { get; init; }
    public bool Closed { get; init; }
    public string Status { get; init; } = "";
    public string TodayTitle { get; init; } = "";
    /// <summary>
    /// Each time entry pairs its text with a Past flag.
    /// </summary>
    public List<BridgeDetailTime> Today { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    public List<string> Notes { get; init; } = [];
    /// <summary>
    /// Notices carry their own id, title and text, separate from the plain-string warnings and
    /// notes.
    /// </summary>
    public List<BridgeDetailNotice> Notices { get; init; } = [];
    public string Vhf { get; init; } = "";
    public string Phone { get; init; } = "";
    public string PhoneLabel { get; init; } = "";
    public string Disclaimer { get; init; } = "";
    public List<string> Source { get; init; } = [];
}

public sealed class BridgeDetailTime
{
    public bool Past { get; init; }
    public string Text { get; init; } = "";
}

public sealed class BridgeDetailNotice
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
}
