/*
 * Adds to the partial LightsPage class a nested enum naming four kinds of boat.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System.Text.Json;
using Seltabex.Display.Drm;
using Seltabex.Display.Models;
using Seltabex.Display.Controls;

namespace Seltabex.Display.Views;

public partial class LightsPage : ContentView
{
    /// <summary>
    /// With no access modifier this enum is private, so only LightsPage code can use it.
    /// </summary>
    enum BoatType
    {
        Sailboat,
        SportsCruiser,
        MotorYacht,
        Catamaran
    }

}
