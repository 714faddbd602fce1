using System.Net.NetworkInformation;
using System.Net.Sockets;
using Seltabex.Display.Controls;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace Seltabex.Display.Pages;

public partial class SettingsPage : ContentView
{
}
