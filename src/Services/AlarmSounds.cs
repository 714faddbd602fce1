using System.Linq;

namespace Seltabex.Display.Services;

/// <summary>
/// De valgbare alarmlyde: én valgt lyd for almindelige alarmer og én valgt lyd for AIS-alarmer.
/// Filerne ligger i Resources/Raw; visningsnavnet slås op via NameKey.
/// </summary>
public static class AlarmSounds
{
    /// <summary>Én navngiven alarmlyd: fil i Resources/Raw og nøglen til visningsnavnet (NameKey).</summary>
    public sealed record Sound(string Id, string File, string NameKey);

    /// <summary>Alle valgbare lyde i indstillings-rækkefølgen.</summary>
    public static readonly IReadOnlyList<Sound> All = new Sound[]
    {
        new("kollision", "alarmlyd_kollision.wav", "AlarmSound_Collision"),
        new("klassisk", "alarm.wav", "AlarmSound_Classic"),
        new("vaekkeur", "alarmlyd_vaekkeur.wav", "AlarmSound_AlarmClock"),
        new("sirene", "alarmlyd_sirene.wav", "AlarmSound_Siren"),
        new("alarmklokke", "alarmlyd_alarmklokke.wav", "AlarmSound_Bell"),
        new("skibsklokke", "alarmlyd_skibsklokke.wav", "AlarmSound_ShipsBell"),
        new("horn", "alarmlyd_horn.wav", "AlarmSound_Horn"),
        new("sonar", "alarmlyd_sonar.wav", "AlarmSound_Sonar"),
        new("stigende", "alarmlyd_stigende.wav", "AlarmSound_Rising"),
        new("dingdong", "ais.wav", "AlarmSound_DingDong"),
    };

    /// <summary>
    /// These Ids are what gets stored in Preferences. Both defaults must exist in All, otherwise
    /// First in Get throws.
    /// </summary>
    private const string DefaultGeneral = "klassisk";
    private const string DefaultAis = "kollision";
    private const string PrefGeneral = "alarmsound.general";
    private const string PrefAis = "alarmsound.ais";

    /// <summary>Sker når et valg ændres, så den lyd der spilles lige nu også skifter.</summary>
    public static event Action? Changed;

    public static Sound Get(bool ais)
    {
        string id;
        try
        {
            id = Microsoft.Maui.Storage.Preferences.Default.Get(ais ? PrefAis : PrefGeneral, ais ? DefaultAis : DefaultGeneral);
        }
        catch
        {
            id = ais ? DefaultAis : DefaultGeneral; // ingen platform-laag i tests
        }
        // A stored id that is no longer in All falls back to the default for that kind.
        return All.FirstOrDefault(s => s.Id == id)
               ?? All.First(s => s.Id == (ais ? DefaultAis : DefaultGeneral));
    }

    public static void Set(bool ais, string id)
    {
        // An unknown id is ignored, and Changed is not raised.
        if (All.All(s => s.Id != id))
        {
            return;
        }
        try
        {
            Microsoft.Maui.Storage.Preferences.Default.Set(ais ? PrefAis : PrefGeneral, id);
        }
        catch
        {
            // ingen platform-laag i tests
        }
        // Raised even if the write failed or the id was already selected, so listeners must handle
        // repeats.
        Changed?.Invoke();
    }
}
