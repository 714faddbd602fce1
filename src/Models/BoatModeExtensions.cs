/*
 * Maps each BoatMode to a localized display name through Strings.Get; a value outside the four
 * listed modes falls back to the enum's ToString().
 */
using Seltabex.Display.Core;

namespace Seltabex.Display.Models;

public static class BoatModeExtensions
{
    public static string ToDisplayName(this BoatMode mode) => mode switch
    {
        BoatMode.Home => Strings.Get("BoatMode_Home"),
        BoatMode.Away => Strings.Get("BoatMode_Away"),
        BoatMode.Anchored => Strings.Get("BoatMode_Anchored"),
        BoatMode.Standby => Strings.Get("BoatMode_Standby"),
        _ => mode.ToString()
    };
}
