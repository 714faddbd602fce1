using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Om appen taler med båden gennem skyen, og hvad skyen sidst vidste om den
/// (bådens navn, dens lokale net, hvornår dataene blev fanget). Changed fyrer ved hver ændring.
/// </summary>
public sealed class RemoteConnectionState
{
    public bool IsRemote { get; private set; }

    /// <summary>Forbundet som administrator (support) til en andens båd.</summary>
    public bool IsAdminSession { get; private set; }

    /// <summary>Opsætningen af en ny boks er i gang; fjernadgang må ikke startes imens.</summary>
    public bool SetupInProgress { get; set; }

    public string? BoatName { get; private set; }
    public RemoteLocalNetwork? LocalNetwork { get; private set; }

    /// <summary>Hvornår båden sidst sendte data til skyen (null = intet hentet endnu).</summary>
    public DateTime? DataCapturedUtc { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Fjernforbindelsen er åbnet eller lukket (RemoteConnectionService).</summary>
    public void SetRemote(bool isRemote, bool adminSession = false)
    {
        // A change in either flag clears the cached boat info, because it belonged to the previous
        // connection.
        if (IsRemote == isRemote && IsAdminSession == adminSession) return;
        IsRemote = isRemote;
        IsAdminSession = adminSession;
        BoatName = null;
        LocalNetwork = null;
        DataCapturedUtc = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Skyens oplysninger om båden (api/remote/info), mens vi er fjernforbundet.</summary>
    public void Update(RemoteInfo? info)
    {
        // Ignored while local, so cloud data cannot reappear after a disconnect.
        if (!IsRemote || info is null) return;
        // A default CapturedUtc means nothing captured; the kind is forced to Utc so it compares
        // correctly with nowUtc.
        var captured = info.CapturedUtc == default ? (DateTime?)null : DateTime.SpecifyKind(info.CapturedUtc, DateTimeKind.Utc);
        // LocalNetwork is compared by Ip only; a change elsewhere in it alone does not fire
        // Changed.
        if (BoatName == info.BoatName && DataCapturedUtc == captured && LocalNetwork?.Ip == info.LocalNetwork?.Ip) return;
        BoatName = info.BoatName;
        LocalNetwork = info.LocalNetwork;
        DataCapturedUtc = captured;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Dataenes alder som kort tekst ("5 min. siden"); tom når intet er hentet.</summary>
    public string DescribeAge(DateTime nowUtc)
    {
        if (DataCapturedUtc is not { } captured) return "";
        var age = nowUtc - captured;
        if (age < TimeSpan.FromMinutes(1)) return Strings.Get("Age_JustNow");
        // Values are truncated: 59 min 59 s gives 59 minutes, 90 minutes gives 1 hour. A negative
        // age from clock skew shows as just now.
        if (age < TimeSpan.FromHours(1)) return Strings.Format("Age_Minutes", (int)age.TotalMinutes);
        if (age < TimeSpan.FromDays(1)) return Strings.Format("Age_Hours", (int)age.TotalHours);
        return Strings.Format("Age_Days", (int)age.TotalDays);
    }
}
