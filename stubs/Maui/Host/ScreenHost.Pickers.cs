// Stand-in: the screen host's date/time pickers, pull-to-refresh and photo library — headless replacement for MAUI's Windows renderer and the tablet's photos, not MAUI itself.
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;

namespace Microsoft.Maui.Headless;

public static partial class ScreenHost
{
    static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyy-M-d" };
    static readonly string[] TimeFormats = { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" };

    /// <summary>A date picker shows its date in its format, and its range when it has one.</summary>
    static string DateText(DatePicker d) =>
        Quote(d.DisplayText) + (d.MinimumDate != null || d.MaximumDate != null
            ? $" ({d.MinimumDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}..{d.MaximumDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})" : "");

    // type N 2026-12-24: the date picked in the picker's calendar; one outside its minimum/maximum cannot be picked.
    static string TypeDate(DatePicker d, string text)
    {
        if (!DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return $"! {Describe(d)} takes a date as yyyy-MM-dd, not '{text}'";
        if (d.MinimumDate is { } min && date < min.Date)
            return $"! {date:yyyy-MM-dd} is before the first date {min:yyyy-MM-dd} of {Describe(d)}";
        if (d.MaximumDate is { } max && date > max.Date)
            return $"! {date:yyyy-MM-dd} is after the last date {max:yyyy-MM-dd} of {Describe(d)}";
        if (d.Date?.Date == date) return $"{date:yyyy-MM-dd} was already picked in {Describe(d)}";
        d.Date = date;
        return $"picked {date:yyyy-MM-dd} in {Describe(d)}";
    }

    // type N 18:30: the time picked in the picker's clock.
    static string TypeTime(TimePicker t, string text)
    {
        if (!TimeSpan.TryParseExact(text.Trim(), TimeFormats, CultureInfo.InvariantCulture, out var time) || time >= TimeSpan.FromDays(1))
            return $"! {Describe(t)} takes a time as HH:mm, not '{text}'";
        if (t.Time == time) return $"{time:hh\\:mm} was already picked in {Describe(t)}";
        t.Time = time;
        return $"picked {time:hh\\:mm} in {Describe(t)}";
    }

    // refresh N|name: a finger pulls the refresh view (or the one around the element) down: it starts refreshing.
    static string Refresh(Element target)
    {
        for (Element? e = target; e != null; e = e.Parent)
        {
            if (e is not RefreshView r) continue;
            if (r.IsRefreshing) return $"! {Describe(r)} is already refreshing";
            r.Pull();
            return r.IsRefreshing ? $"pulled {Describe(r)}: refreshing" : $"pulled {Describe(r)}: nothing to refresh";
        }
        return $"! no pull-to-refresh at {Describe(target)}";
    }

    // photo FILE…: image files into the tablet's photo library (a path, or a name of the samples in photos/ beside the host).
    static string Photo(string rest)
    {
        var names = SplitArgs(rest);
        if (names.Count == 0)
        {
            var files = MediaPicker.LibraryFiles;
            return $"! usage: photo FILE… (the library holds {(files.Count == 0 ? "no photos" : string.Join(", ", files.Select(Path.GetFileName)))})";
        }
        var paths = new List<string>();
        foreach (var name in names)
        {
            var path = File.Exists(name) ? name : Path.Combine(AppContext.BaseDirectory, "photos", name);
            if (!File.Exists(path)) return $"! no file '{name}' (nor in {Path.Combine(AppContext.BaseDirectory, "photos")})";
            if (!IsImage(path)) return $"! '{name}' is not a JPEG, PNG or GIF image";
            paths.Add(path);
        }
        foreach (var path in paths) MediaPicker.AddToLibrary(path);
        return $"photo library: {string.Join(", ", MediaPicker.LibraryFiles.Select(Path.GetFileName))} (latest last)";
    }

    static bool IsImage(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".jpg" or ".jpeg" or ".png" or ".gif")) return false;
        var head = new byte[4];
        using (var f = File.OpenRead(path)) if (f.Read(head, 0, 4) < 4) return false;
        return ext switch
        {
            ".png" => head is [0x89, (byte)'P', (byte)'N', (byte)'G'],
            ".gif" => head is [(byte)'G', (byte)'I', (byte)'F', (byte)'8'],
            _ => head is [0xFF, 0xD8, 0xFF, _],
        };
    }

    // Words, or "quoted words" for a path with spaces.
    static List<string> SplitArgs(string rest)
    {
        var args = new List<string>();
        for (int i = 0; i < rest.Length;)
        {
            if (char.IsWhiteSpace(rest[i])) { i++; continue; }
            int end;
            if (rest[i] == '"') { end = rest.IndexOf('"', i + 1); if (end < 0) end = rest.Length; args.Add(rest[(i + 1)..end]); i = end + 1; }
            else { end = i; while (end < rest.Length && !char.IsWhiteSpace(rest[end])) end++; args.Add(rest[i..end]); i = end; }
        }
        return args;
    }
}
