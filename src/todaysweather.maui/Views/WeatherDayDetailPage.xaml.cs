namespace Seltabex.Display.Views;

public partial class WeatherDayDetailPage : ContentPage
{
}
