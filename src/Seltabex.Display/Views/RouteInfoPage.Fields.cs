namespace Seltabex.Display.Views;

// Elementerne, som InitializeComponent (RouteInfoPage.3) bygger og navngiver.
public partial class RouteInfoPage
{
    private ScrollView PageScroll = null!;
    private Grid PageColumns = null!;
    private VerticalStackLayout LeftColumn = null!;
    private Grid NameShowRow = null!;
    private Label TitleLabel = null!;
    private Border RenameIcon = null!;
    private Grid NameEditRow = null!;
    private Entry NameEntry = null!;
    private Label SubtitleLabel = null!;
    private Grid StatsGrid = null!;
    private Entry SpeedEntry = null!;
    private Border DepartureNowChip = null!;
    private Label DepartureNowLabel = null!;
    private Border DepartureDateBorder = null!;
    private DatePicker DepartureDatePicker = null!;
    private Border DepartureTimeBorder = null!;
    private TimePicker DepartureTimePicker = null!;
    private Label DepartureSummaryLabel = null!;
    private Grid QueueRow = null!;
    private Switch QueueSwitch = null!;
    private Label QueueHelpLabel = null!;
    private HorizontalStackLayout TripTestRow = null!;
    private Label TripTestStatus = null!;
    private Label HazardSummaryLabel = null!;
    private Grid ActionsGrid = null!;
    private Label RemoteNavigationLabel = null!;
    private Label ErrorLabel = null!;
    private VerticalStackLayout WeatherSection = null!;
    private VerticalStackLayout WeatherContent = null!;
    private VerticalStackLayout RightColumn = null!;
    private VerticalStackLayout TimelineSection = null!;
    private Label TimelineStatusLabel = null!;
    private VerticalStackLayout TimelineList = null!;
    private Label DestinationTitleLabel = null!;
    private VerticalStackLayout DestinationList = null!;
    private VerticalStackLayout LegsSection = null!;
}
