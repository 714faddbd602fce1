/*
 * Nests a private sealed partial class with an empty constructor inside the MarinaDetailPage
 * content page.
 */
using Seltabex.Display.Views;
using Microsoft.Maui.Controls;
using System.Runtime.CompilerServices;

namespace Seltabex.Display.Views;

public partial class MarinaDetailPage : ContentPage
{
    private sealed partial class alt
    {
        /// <summary>
        /// Takes no arguments and runs no code of its own.
        /// </summary>
        public alt()
        {
        }
    }
}
