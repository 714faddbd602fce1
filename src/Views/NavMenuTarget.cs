/*
 * Each value is set explicitly and runs from 0 to 20 with no gaps, so any integer in that range
 * casts to a member and reordering lines keeps the numbers.
 */
namespace Seltabex.Display.Views;

public enum NavMenuTarget
{
    Instruments = 0,
    Lights      = 1,
    Weather     = 2,
    Marina      = 3,
    Map         = 4,
    Routes      = 5,
    Settings    = 6,
    Safety      = 7,
    BatteryStats = 8,
    AisVessels   = 9,
    ChartPacks   = 10,
    Website      = 11,
    ScreenOff    = 12,
    WakeScreens  = 13,
    ShareTrip    = 14,
    Media        = 15,
    BusDevices   = 16,
    AlarmHistory = 17,
    LogOut       = 18,
    BluetoothStatus = 19,
    Quit         = 20,
};
