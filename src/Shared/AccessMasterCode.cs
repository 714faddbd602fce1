namespace Seltabex.Shared;

/// <summary>
/// Servicekoden, der åbner låsen på enhver båd. Dens hemmelighed ligger hos Seltabex og findes ikke i appens
/// kildekode, så appen kender ingen servicekode: låsen åbnes kun med bådens egen kode.
/// </summary>
public static class AccessMasterCode
{
    public static bool Matches(string? code) => false;
}
