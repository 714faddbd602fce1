/*
 * Builds the instruments page's view tree in code. A root grid layers the normal content under a
 * fullscreen overlay. The normal content has three rows: a header, a divider, and a card area. The
 * card area row is shared by the cards, the page dots, the edit toolbar and the empty-state panel.
 * InitializeComponent assigns every field below, and static helpers build the repeated status and
 * toolbar pieces, look up app styles, make translation bindings and set light/dark theme values.
 */
using Seltabex.Display.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : ContentView
{
    /// <summary>
    /// Marked null! because InitializeComponent assigns each field, so reading one before that call
    /// gives null.
    /// </summary>
    private Grid NormalContent = null!;
    private Label ModeBadgeLabel = null!;
    private Ellipse ConnectionDot = null!;
    private Label ConnectionLabel = null!;
    private HorizontalStackLayout NetworkGroup = null!;
    private Ellipse NetworkDot = null!;
    private Label NetworkLabel = null!;
    private HorizontalStackLayout CellularGroup = null!;
    private Ellipse CellularDot = null!;
    private Label CellularLabel = null!;
    private HorizontalStackLayout PageTabs = null!;
    private RefreshView CardsRefresh = null!;
    private ScrollView CardsScroll = null!;
    private Grid CardsGrid = null!;
    private Border PageDots = null!;
    private HorizontalStackLayout PageDotsRow = null!;
    private Border EditToolbar = null!;
    private VerticalStackLayout EmptyStatePanel = null!;
    private Grid FullscreenHost = null!;
    private Grid FullscreenContentHost = null!;
    private Border FullscreenCloseButton = null!;

    /// <summary>
    /// Children added later to the same grid cell draw on top. So the toolbar and dots overlay the
    /// cards, and FullscreenHost, added last to root, covers everything. FullscreenHost starts
    /// hidden, fully transparent and input-transparent, so it blocks no taps until it is shown.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid();

        NormalContent = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
            Padding = new Thickness(28, 16, 28, 0),
        };

        // Header: mode badge, connection status and page tabs.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(0)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            Margin = new Thickness(0, 0, 0, 8),
        };
        Grid.SetRow(header, 0);

        ModeBadgeLabel = new Label { Style = FindStyle("BadgeLabel") };
        ModeBadgeLabel.SetBinding(Label.TextProperty, Translate("InstrumentsPage_HJEMME"));
        var modeBadge = new Border
        {
            Style = FindStyle("BadgeBorder"),
            Margin = new Thickness(0, 0, 20, 0),
            VerticalOptions = LayoutOptions.Center,
            Content = ModeBadgeLabel,
        };
        Grid.SetColumn(modeBadge, 1);
        header.Children.Add(modeBadge);

        var statusRow = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 20, 0),
        };
        Grid.SetColumn(statusRow, 2);

        ConnectionDot = CreateStatusDot();
        statusRow.Children.Add(ConnectionDot);
        ConnectionLabel = new Label
        {
            Style = FindStyle("SectionLabel"),
            VerticalOptions = LayoutOptions.Center,
        };
        ConnectionLabel.SetBinding(Label.TextProperty, Translate("InstrumentsPage_TILSLUTTET"));
        statusRow.Children.Add(ConnectionLabel);

        NetworkGroup = CreateStatusGroup();
        NetworkDot = CreateStatusDot();
        NetworkLabel = CreateStatusCaption();
        NetworkGroup.Children.Add(NetworkDot);
        NetworkGroup.Children.Add(NetworkLabel);
        statusRow.Children.Add(NetworkGroup);

        CellularGroup = CreateStatusGroup();
        CellularDot = CreateStatusDot();
        CellularLabel = CreateStatusCaption();
        CellularGroup.Children.Add(CellularDot);
        CellularGroup.Children.Add(CellularLabel);
        statusRow.Children.Add(CellularGroup);

        header.Children.Add(statusRow);

        PageTabs = new HorizontalStackLayout { Spacing = 6, IsVisible = false };
        var tabsScroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Content = PageTabs,
        };
        Grid.SetColumn(tabsScroll, 3);
        header.Children.Add(tabsScroll);

        NormalContent.Children.Add(header);

        var divider = new BoxView
        {
            Style = FindStyle("HeaderDivider"),
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(divider, 1);
        NormalContent.Children.Add(divider);

        // Card area.
        CardsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 6,
            RowSpacing = 6,
        };
        CardsScroll = new ScrollView
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = CardsGrid,
        };
        CardsRefresh = new RefreshView { Content = CardsScroll };
        Grid.SetRow(CardsRefresh, 2);
        CardsRefresh.Refreshing += OnCardsRefreshing;
        SetThemeColor(CardsRefresh, RefreshView.RefreshColorProperty, "#D97706", "#C8A96E");
        NormalContent.Children.Add(CardsRefresh);

        // Page indicator.
        PageDotsRow = new HorizontalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center,
        };
        PageDots = new Border
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(10, 4),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
            Content = PageDotsRow,
        };
        Grid.SetRow(PageDots, 2);
        SetThemeColor(PageDots, VisualElement.BackgroundColorProperty, "#CCFFFFFF", "#9914161C");
        NormalContent.Children.Add(PageDots);

        // Edit toolbar.
        var addCardButton = CreateToolbarButton(
            new Label { Text = "+ Tilføj kort", Style = FindStyle("BadgeLabel") },
            "#D97706", "#C8A96E", OnAddCardTapped);
        SetThemeColor(addCardButton, VisualElement.BackgroundColorProperty, "#F5EDD8", "#1F1810");

        var layoutsLabel = new Label { Style = FindStyle("BadgeLabel") };
        layoutsLabel.SetBinding(Label.TextProperty, Translate("Layouts_Button"));
        var layoutsButton = CreateToolbarButton(layoutsLabel, "#D97706", "#C8A96E", OnLayoutsTapped);

        var addPageLabel = new Label { Style = FindStyle("BadgeLabel") };
        addPageLabel.SetBinding(Label.TextProperty, Translate("Pages_Add"));
        var addPageButton = CreateToolbarButton(addPageLabel, "#D97706", "#C8A96E", OnAddPageTapped);

        var doneButton = CreateToolbarButton(
            new Label { Text = "Færdig", Style = FindStyle("BadgeLabel") },
            "#DFDFDF", "#2A2F3A", OnEditDoneTapped);

        var toolbarRow = new HorizontalStackLayout { Spacing = 6 };
        toolbarRow.Children.Add(addCardButton);
        toolbarRow.Children.Add(layoutsButton);
        toolbarRow.Children.Add(addPageButton);
        toolbarRow.Children.Add(doneButton);

        EditToolbar = new Border
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 16),
            Padding = new Thickness(6),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Colors.Black),
                Opacity = 0.25f,
                Radius = 18,
                Offset = new Point(0, 4),
            },
            Content = toolbarRow,
        };
        Grid.SetRow(EditToolbar, 2);
        SetThemeColor(EditToolbar, VisualElement.BackgroundColorProperty, "#FFFFFF", "#14161C");
        SetThemeBrush(EditToolbar, Border.StrokeProperty, "#DFDFDF", "#2A2F3A");
        NormalContent.Children.Add(EditToolbar);

        // Empty state.
        EmptyStatePanel = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 8,
            IsVisible = false,
        };
        Grid.SetRow(EmptyStatePanel, 2);
        EmptyStatePanel.Children.Add(new Label
        {
            Text = "📡",
            FontSize = 32,
            HorizontalOptions = LayoutOptions.Center,
        });
        var emptyTitle = new Label
        {
            Style = FindStyle("SectionLabel"),
            HorizontalOptions = LayoutOptions.Center,
        };
        emptyTitle.SetBinding(Label.TextProperty, Translate("InstrumentsPage_IngenInstrumentdataEndnu"));
        EmptyStatePanel.Children.Add(emptyTitle);
        var emptyHint = new Label
        {
            Style = FindStyle("CaptionLabel"),
            FontSize = 12,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        emptyHint.SetBinding(Label.TextProperty, Translate("InstrumentsPage_KorteneDukkerOpSaaSnartDerModtagesDataFra"));
        EmptyStatePanel.Children.Add(emptyHint);
        NormalContent.Children.Add(EmptyStatePanel);

        root.Children.Add(NormalContent);

        // Fullscreen overlay.
        FullscreenHost = new Grid
        {
            Padding = new Thickness(28, 16, 28, 0),
            Opacity = 0,
            IsVisible = false,
            InputTransparent = true,
        };
        SetThemeColor(FullscreenHost, VisualElement.BackgroundColorProperty, "#FAFAF8", "#0D1525");

        FullscreenContentHost = new Grid();
        FullscreenHost.Children.Add(FullscreenContentHost);

        var closeLabel = new Label
        {
            Text = "✕",
            FontSize = 16,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        SetThemeColor(closeLabel, Label.TextColorProperty, "#D97706", "#C8A96E");

        FullscreenCloseButton = new Border
        {
            WidthRequest = 36,
            HeightRequest = 36,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            StrokeThickness = 1,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Content = closeLabel,
        };
        SetThemeBrush(FullscreenCloseButton, Border.StrokeProperty, "#D97706", "#C8A96E");
        SetThemeColor(FullscreenCloseButton, VisualElement.BackgroundColorProperty, "#F5EDD8", "#1F1810");
        var closeTap = new TapGestureRecognizer();
        closeTap.Tapped += OnCloseFullscreenTapped;
        FullscreenCloseButton.GestureRecognizers.Add(closeTap);
        FullscreenHost.Children.Add(FullscreenCloseButton);

        root.Children.Add(FullscreenHost);

        Content = root;
    }

    /// <summary>
    /// Each status dot is a 7×7 circle filled with a fixed green.
    /// </summary>
    private static Ellipse CreateStatusDot()
    {
        return new Ellipse
        {
            WidthRequest = 7,
            HeightRequest = 7,
            Fill = new SolidColorBrush(Color.FromArgb("#6BC97A")),
            VerticalOptions = LayoutOptions.Center,
        };
    }

    /// <summary>
    /// Groups start hidden, with a 14-unit left margin separating them from the previous status
    /// item.
    /// </summary>
    private static HorizontalStackLayout CreateStatusGroup()
    {
        return new HorizontalStackLayout
        {
            Spacing = 6,
            Margin = new Thickness(14, 0, 0, 0),
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
        };
    }

    private static Label CreateStatusCaption()
    {
        return new Label
        {
            Style = FindStyle("CaptionLabel"),
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
        };
    }

    /// <summary>
    /// Background stays transparent; only the stroke follows the theme, and the passed handler runs
    /// on tap.
    /// </summary>
    private static Border CreateToolbarButton(Label label, string strokeLight, string strokeDark, EventHandler<TappedEventArgs> tapped)
    {
        var button = new Border
        {
            Padding = new Thickness(18, 10),
            BackgroundColor = Colors.Transparent,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Content = label,
        };
        SetThemeBrush(button, Border.StrokeProperty, strokeLight, strokeDark);
        var tap = new TapGestureRecognizer();
        tap.Tapped += tapped;
        button.GestureRecognizers.Add(tap);
        return button;
    }

    /// <summary>
    /// Returns null when there is no current application, the key is absent, or the value is not a
    /// Style; a null Style leaves the control's defaults.
    /// </summary>
    private static Style? FindStyle(string key)
    {
        if (Application.Current is not null && Application.Current.Resources.TryGetValue(key, out var value))
        {
            return value as Style;
        }

        return null;
    }

    private static BindingBase Translate(string key)
    {
        var extension = new TranslateExtension { Key = key };
        return ((IMarkupExtension<BindingBase>)extension).ProvideValue(null!);
    }

    /// <summary>
    /// Strings are hex ARGB; eight-digit forms carry the alpha byte first.
    /// </summary>
    private static void SetThemeColor(BindableObject target, BindableProperty property, string light, string dark)
    {
        target.SetAppThemeColor(property, Color.FromArgb(light), Color.FromArgb(dark));
    }

    /// <summary>
    /// Border.Stroke takes a Brush, so each theme color is wrapped in a SolidColorBrush.
    /// </summary>
    private static void SetThemeBrush(BindableObject target, BindableProperty property, string light, string dark)
    {
        target.SetAppTheme<Brush>(property,
            new SolidColorBrush(Color.FromArgb(light)),
            new SolidColorBrush(Color.FromArgb(dark)));
    }
}
