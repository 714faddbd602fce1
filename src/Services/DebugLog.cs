using System.Collections.Concurrent;

namespace Seltabex.Display.Services;

/// <summary>
/// Appens egen log i hukommelsen. Samler <i>trinene</i> - hvem der bliver spurgt
/// og med hvilken adresse - så vi kan se, hvor en spørgsmål går hen.
/// </summary>
public static class DebugLog
{
    public static void Write(string area, string message)
    {
        Lines.Enqueue($"{DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)} [{area}] {message}");
        // Trims from the front until at most MaxLines remain; with concurrent writers the count
        // can briefly exceed 3000.
        while (Lines.Count > MaxLines && Lines.TryDequeue(out _)) { }
    }

    public static int Count => Lines.Count;

    public static IReadOnlyList<string> Snapshot() => Lines.ToArray();

    public static void Clear()
    {
        while (Lines.TryDequeue(out _)) { }
    }

    /// <summary>Adressen uden de lange nøgle-parametre - dem vil vi ikke have ind i loggen.</summary>
    public static string Url(string? url)
    {
        if (string.IsNullOrEmpty(url)) return "(ingen)";
        var q = url.IndexOfAny(new[] { '?', '#' });
        // Cuts at the first '?' or '#', so query and fragment parameters stay out of the log;
        // "a/b?k=1#x" becomes "a/b".
        return q < 0 ? url : url[..q];
    }

    const int MaxLines = 3000;
    static readonly ConcurrentQueue<string> Lines = new();
}
