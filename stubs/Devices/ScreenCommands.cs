// Stand-in: the text screen's device commands — what a person brings near the tablet: a new Seltabex box or a Shelly
// relay in Bluetooth range, a QR code before the camera. Part of the headless host, not of any device package.
using System.Runtime.CompilerServices;
using Microsoft.Maui.Headless;
using Plugin.BLE.Headless;
using ZXing.Net.Maui.Controls;

namespace Seltabex.Devices.Headless;

static class ScreenCommands
{
    /// <summary>Adds the commands to the screen host when this assembly is first used (the app's start calls
    /// UseBarcodeReader from it, before the screen reads any command).</summary>
#pragma warning disable CA2255 // a stand-in library that hooks itself into the host on purpose
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Register()
    {
        ScreenHost.AddCommand("blebox", BleBox);
        ScreenHost.AddCommand("shelly", Shelly);
        ScreenHost.AddCommand("qr", Qr);
    }

    // blebox CODE [code]: a new (not activated) Seltabex box with this sticker code comes into Bluetooth range;
    // with the word "code" it asks the app for its sticker code.
    static string BleBox(string rest)
    {
        var asks = rest.EndsWith(" code", StringComparison.OrdinalIgnoreCase);
        var code = asks ? rest[..^5] : rest;
        if (new string(code.Where(char.IsLetterOrDigit).ToArray()).Length != 12) return "! usage: blebox CODE [code] (the sticker's 12 letters and digits, e.g. abcd2345efgh; code: the box asks for it)";
        var box = new FakeSeltabexBox(code) { RequireCode = asks };
        FakeRadio.Add(box.Device);
        return $"{box.Name} is in Bluetooth range: sticker code {box.StickerCode}, QR \"{box.HotspotQr}\"; "
             + $"its Wi-Fi scan finds Havnen (password {box.WifiPassword}) and Klubhuset-5G" + (asks ? "; it asks for its sticker code" : "");
    }

    // shelly NAME: a Shelly relay in pairing mode comes into Bluetooth range.
    static string Shelly(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Contains(' ')) return "! usage: shelly NAME (as it advertises, e.g. ShellyPlus1-AABBCC)";
        FakeRadio.Add(new FakeShelly(name).Device);
        return $"{name} (Shelly relay in pairing mode) is in Bluetooth range";
    }

    // qr TEXT: the camera view on the screen sees a QR code holding the text.
    static string Qr(string text)
    {
        if (text.Length == 0) return "! usage: qr TEXT";
        var camera = ScreenHost.OnScreen().OfType<CameraBarcodeReaderView>().FirstOrDefault();
        if (camera == null) return "! no camera view on the screen";
        return camera.Detect(text) ? $"the camera sees a QR code \"{text}\"" : "! the camera view is not reading QR codes now";
    }
}
