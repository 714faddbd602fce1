namespace Seltabex.Display.Controls;

/// <summary>
/// Builds and parses card source references of the form "kilde:&lt;key&gt;".
/// </summary>
public static class CardSource
{
    private const string Prefix = "kilde:";

    public static string MakeRef(string key) => Prefix + key;

    public static bool TryParse(string reference, out string key)
    {
        key = "";
        // The prefix match is ordinal, so its case must match exactly.
        if (reference == null || !reference.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        key = reference[Prefix.Length..];
        // A bare "kilde:" with no key still fails, leaving key empty.
        return key.Length > 0;
    }
}
