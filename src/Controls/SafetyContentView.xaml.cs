/*
 * Builds a safety panel with two collapsible radio-protocol cards made in code and placed into the
 * XAML-defined ProtocolGrid, next to a position card and tap handlers that open tel: URIs. The
 * constructor must run InitializeComponent before BuildProtocolCards, because BuildProtocolCards
 * writes into ProtocolGrid. While the cards are built, the step callbacks store three labels in
 * fields, and Refresh later rewrites only those labels when the resolved boat name changes. Each
 * card keeps its body and chevron in attached properties so its header tap can find them.
 * ToggleCard uses the two card fields to keep at most one card expanded.
 */
using System;
using System.Collections.Generic;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using ImageSource = Microsoft.Maui.Controls.ImageSource;

namespace Seltabex.Display.Controls;

public partial class SafetyContentView : ContentView
{
    // Per-card attached properties holding each card's body and chevron.
    private static readonly BindableProperty BodyProperty    = BindableProperty.CreateAttached("Body",    typeof(VerticalStackLayout), typeof(SafetyContentView), null);
    /// <summary>
    /// Attached properties are needed because the out parameters of BuildProtocolCard cannot be
    /// captured by the header's tap lambda, so the lambda reads them back from the card instead.
    /// </summary>
    private static readonly BindableProperty ChevronProperty = BindableProperty.CreateAttached("Chevron", typeof(Microsoft.Maui.Controls.Label),   typeof(SafetyContentView), null);

    // The boat-name labels get updated live when the user renames the
    // boat — the rest of the text is static, only the boat name segment
    // changes.
    private Microsoft.Maui.Controls.Label? _motorNameLabel;       // PANPAN "... THIS IS NAME"
    private Microsoft.Maui.Controls.Label? _maydayNameLine1Label; // MAYDAY "... THIS IS NAME"
    private Microsoft.Maui.Controls.Label? _maydayNameLine2Label; // MAYDAY "MAYDAY NAME"
    /// <summary>
    /// Starts null, so the first Refresh with a resolved name writes the labels; after that they
    /// are rewritten only when the resolved name differs.
    /// </summary>
    private string?             _lastBoatName;

    /// <summary>
    /// Assigned once in BuildProtocolCards; ToggleCard compares a tapped card against _motorCard to
    /// find the other one.
    /// </summary>
    private Microsoft.Maui.Controls.Border?               _motorCard;
    private Microsoft.Maui.Controls.Border?               _maydayCard;
    /// <summary>
    /// These are the out targets of BuildProtocolCard, the same objects stored in each card's
    /// attached properties, and they are used for the initial SetExpanded calls.
    /// </summary>
    private Microsoft.Maui.Controls.VerticalStackLayout?  _motorBody;
    private Microsoft.Maui.Controls.VerticalStackLayout?  _maydayBody;
    private Microsoft.Maui.Controls.Label?                _motorChevron;
    private Microsoft.Maui.Controls.Label?                _maydayChevron;

    public SafetyContentView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, since it adds the cards to ProtocolGrid and assigns the
        // name-label fields that Refresh relies on.
        BuildProtocolCards();
    }

    /// <summary>
    /// Refreshes the position card and protocol labels from the shared boat
    /// state.
    /// </summary>
    public void Refresh(LiveDataStore store)
    {
        // The position card is refreshed on every call; the name update below is skipped when the
        // name is unchanged.
        PositionCard.Refresh(store);

        // A null or empty BoatName falls back to the localized placeholder: "" gives the
        // placeholder, while "Aurora" gives Aurora.
        var name = store.BoatName is { Length: > 0 } n ? n : Strings.Get("Safety_YourBoatName");
        if (name != _lastBoatName)
        {
            _lastBoatName = name;
            if (_motorNameLabel != null)
                _motorNameLabel.Text = Strings.Format("Safety_PanPanAllStations", name);
            if (_maydayNameLine1Label != null)
                _maydayNameLine1Label.Text = Strings.Format("Safety_MaydayThisIs", name);
            if (_maydayNameLine2Label != null)
                _maydayNameLine2Label.Text = $"\"MAYDAY {name}\"";
        }
    }

    private async void OnCall112Tapped(object? sender, TappedEventArgs e)
    {
        // An event handler has to be async void, so any exception from Launcher is caught and
        // discarded here; on a device that cannot open tel: URIs the tap does nothing.
        try { await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri("tel:112")); } catch { }
    }

    private async void OnCallDsrsTapped(object? sender, TappedEventArgs e)
    {
        // Same pattern as OnCall112Tapped, with a different fixed tel: number.
        try { await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri("tel:72854500")); } catch { }
    }

    private void BuildProtocolCards()
    {
        // Step numbers are passed by hand, so inserting a step means renumbering every BuildStep
        // call after it.
        _motorCard = BuildProtocolCard(
            icon: "📡", title: Strings.Get("Safety_EngineTrouble"), subtitle: Strings.Get("Safety_Channel16PanPan"),
            accentRed: false,
            out _motorBody, out _motorChevron,
            steps =>
            {
                steps.Add(BuildStep(1, Strings.Get("Safety_SwitchToChannel16")));
                steps.Add(BuildStep(2, Strings.Get("Safety_PressAndSayPanPan")));
                // The assignment inside the argument stores the label in _motorNameLabel while the
                // card is being built, so Refresh can later replace its text. The initial text
                // uses the placeholder name.
                steps.Add(BuildStepRow(3, _motorNameLabel = new Microsoft.Maui.Controls.Label { Text = Strings.Format("Safety_PanPanAllStations", Strings.Get("Safety_YourBoatName")), FontFamily = "Outfit", FontSize = 13 }));
                steps.Add(BuildStep(4, Strings.Get("Safety_GivePosition")));
                steps.Add(BuildStep(5, Strings.Get("Safety_DescribeEngineProblem")));
                steps.Add(BuildStep(6, Strings.Get("Safety_StatePersonsAboard")));
                steps.Add(BuildStep(7, Strings.Get("Safety_SayAwaitReply")));
            });

        _maydayCard = BuildProtocolCard(
            icon: "⚠️", title: Strings.Get("Safety_Sinking"), subtitle: Strings.Get("Safety_Channel16Mayday"),
            accentRed: true,
            out _maydayBody, out _maydayChevron,
            steps =>
            {
                // Red "Call 112" pill at the very top of the MAYDAY card —
                // primary action when sinking.
                var callRow = new Microsoft.Maui.Controls.Border
                {
                    BackgroundColor = Color.FromArgb("#3A0F16"),
                    Stroke          = Color.FromArgb("#D4374A"),
                    StrokeThickness = 1,
                    StrokeShape     = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                    Padding         = new Thickness(12, 8),
                    Content = new Microsoft.Maui.Controls.Label
                    {
                        Text           = Strings.Get("Safety_Call112"),
                        FontFamily     = "Outfit",
                        FontAttributes = FontAttributes.Bold,
                        FontSize       = 12,
                        TextColor      = Color.FromArgb("#FF8A96"),
                    },
                };
                // A tap anywhere on the pill's Border runs OnCall112Tapped.
                var ring112 = new TapGestureRecognizer();
                ring112.Tapped += OnCall112Tapped;
                callRow.GestureRecognizers.Add(ring112);
                // Added before the numbered steps, so it is the first child of the MAYDAY body and
                // is hidden with the body when the card collapses.
                steps.Add(callRow);

                steps.Add(BuildStep(1, Strings.Get("Safety_SwitchToChannel16"), true));
                steps.Add(BuildStep(2, Strings.Get("Safety_PressAndSayMayday"), true));
                // Both MAYDAY name lines are captured in fields the same way as the PANPAN one,
                // and Refresh rewrites each of them.
                steps.Add(BuildStepRow(3, _maydayNameLine1Label = new Microsoft.Maui.Controls.Label { Text = Strings.Format("Safety_MaydayThisIs", Strings.Get("Safety_YourBoatName")), FontFamily = "Outfit", FontSize = 13 }, true));
                steps.Add(BuildStepRow(4, _maydayNameLine2Label = new Microsoft.Maui.Controls.Label { Text = Strings.Format("Safety_MaydayName", Strings.Get("Safety_YourBoatName")), FontFamily = "Outfit", FontSize = 13 }, true));
                steps.Add(BuildStep(5, Strings.Get("Safety_GivePosition"), true));
                steps.Add(BuildStep(6, Strings.Get("Safety_DescribeEmergency"), true));
                steps.Add(BuildStep(7, Strings.Get("Safety_StatePersonsAndCondition"), true));
                steps.Add(BuildStep(8, Strings.Get("Safety_SayAwaitReplyStay"), true));
            });

        // Stack on phone, side-by-side on tablet / desktop.
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Phone)
        {
            // On phones, whatever columns the XAML defined are replaced by one star column and two
            // auto rows, with MAYDAY placed above engine trouble.
            ProtocolGrid.ColumnDefinitions.Clear();
            ProtocolGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            ProtocolGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            ProtocolGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            ProtocolGrid.RowSpacing = 16;
            ProtocolGrid.Add(_maydayCard, 0, 0);
            ProtocolGrid.Add(_motorCard,  0, 1);
        }
        else
        {
            // On other idioms the grid's existing column definitions are used: engine trouble goes
            // in column 0 and MAYDAY in column 1.
            ProtocolGrid.Add(_motorCard,  0, 0);
            ProtocolGrid.Add(_maydayCard, 1, 0);
        }

        // MAYDAY expanded first; engine trouble collapsed.
        SetExpanded(_maydayCard, _maydayBody, _maydayChevron, true);
        // SetExpanded is called directly rather than through ToggleCard, so both starting states
        // are set without the mutual-exclusion step.
        SetExpanded(_motorCard,  _motorBody,  _motorChevron,  false);
    }

    private Microsoft.Maui.Controls.Border BuildProtocolCard(
        string icon, string title, string subtitle, bool accentRed,
        out Microsoft.Maui.Controls.VerticalStackLayout body,
        out Microsoft.Maui.Controls.Label chevron,
        Action<IList<View>> populateSteps)
    {
        // The theme is read once, when the card is built. With no current Application this is
        // false and the light palette is used.
        var isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;

        Color titleColor = accentRed
            ? Color.FromArgb("#E4536A")
            : Color.FromArgb(isDark ? "#E8EDF5" : "#0F1A2E");
        Color subtitleColor = Color.FromArgb(isDark ? "#8A9AB8" : "#5A6480");

        var card = new Microsoft.Maui.Controls.Border
        {
            Stroke = accentRed
                ? Color.FromArgb("#8A1F2C")
                : Color.FromArgb(isDark ? "#1A2240" : "#1428783A"),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            BackgroundColor = accentRed
                ? Color.FromArgb(isDark ? "#2A1016" : "#FDF0F1")
                : Color.FromArgb(isDark ? "#0D1328" : "#FFFFFF"),
            Padding = new Thickness(16, 14),
        };

        // Header — icon disc + title/subtitle + chevron, tappable to expand/collapse.
        var headerGrid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
        };

        var disc = new Microsoft.Maui.Controls.Label { Text = icon, FontSize = 16, VerticalOptions = LayoutOptions.Center };
        headerGrid.Add(disc, 0, 0);

        var titleStack = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 1 };
        titleStack.Children.Add(new Microsoft.Maui.Controls.Label { Text = title, FontFamily = "Outfit", FontAttributes = FontAttributes.Bold, FontSize = 14, TextColor = titleColor });
        titleStack.Children.Add(new Microsoft.Maui.Controls.Label { Text = subtitle, FontFamily = "Outfit", FontSize = 11, TextColor = subtitleColor });
        headerGrid.Add(titleStack, 1, 0);

        // SetExpanded overwrites the chevron's text right after construction, so this first glyph
        // only matches the collapsed look.
        chevron = new Microsoft.Maui.Controls.Label { Text = "›", FontSize = 18, TextColor = subtitleColor, VerticalOptions = LayoutOptions.Center };
        headerGrid.Add(chevron, 2, 0);

        var tap = new TapGestureRecognizer();
        // The card is captured and its body and chevron are looked up through the attached
        // properties, because out parameters cannot be used inside a lambda.
        tap.Tapped += (_, _) => ToggleCard(card, GetBody(card), GetChevron(card));
        headerGrid.GestureRecognizers.Add(tap);

        // Step container.
        body = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        var steps = new List<View>();
        // The callback fills a plain list first, so any field assignments inside it happen here,
        // before the card is returned.
        populateSteps(steps);
        foreach (var v in steps) body.Children.Add(v);

        var outer = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 10 };
        outer.Children.Add(headerGrid);
        outer.Children.Add(body);

        card.Content = outer;
        // These values must be set before any tap, because GetBody and GetChevron cast whatever is
        // stored and would get null otherwise.
        card.SetValue(BodyProperty,    body);
        card.SetValue(ChevronProperty, chevron);
        return card;
    }

    private static Microsoft.Maui.Controls.VerticalStackLayout GetBody(Microsoft.Maui.Controls.Border card)
        => (Microsoft.Maui.Controls.VerticalStackLayout)card.GetValue(BodyProperty);
    private static Microsoft.Maui.Controls.Label GetChevron(Microsoft.Maui.Controls.Border card)
        => (Microsoft.Maui.Controls.Label)card.GetValue(ChevronProperty);

    private void ToggleCard(Microsoft.Maui.Controls.Border card, Microsoft.Maui.Controls.VerticalStackLayout body, Microsoft.Maui.Controls.Label chevron)
    {
        // The body's visibility is the only record of a card's state; the chevron text just
        // mirrors it.
        var willExpand = !body.IsVisible;
        // Mutual exclusion: when expanding one, collapse the other.
        if (willExpand)
        {
            // There are exactly two cards, so any card other than the motor card is treated as
            // MAYDAY, and the other way round.
            var other = card == _motorCard ? _maydayCard : _motorCard;
            // The other card is collapsed before this one opens, which keeps at most one open.
            // Collapsing a card never touches the other, so both can end up closed.
            SetExpanded(other, GetBody(other), GetChevron(other), false);
        }
        SetExpanded(card, body, chevron, willExpand);
    }

    private static void SetExpanded(
        Microsoft.Maui.Controls.Border card,
        Microsoft.Maui.Controls.VerticalStackLayout body,
        Microsoft.Maui.Controls.Label chevron,
        bool expanded)
    {
        body.IsVisible = expanded;
        chevron.Text   = expanded ? "⌄" : "›";
        // Rotation is reset to 0, so the glyph swap alone shows the state.
        chevron.Rotation = 0;
    }

    private static View BuildStep(int number, string text, bool accentRed = false)
    {
        var label = new Microsoft.Maui.Controls.Label
        {
            Text = text,
            FontFamily = "Outfit",
            FontSize = 13,
        };
        // Plain-text steps share the same row layout as the steps built around a named label.
        return BuildStepRow(number, label, accentRed);
    }

    /// <summary>
    /// Numbered row whose primary text is the caller-supplied Label.
    /// Used so a step can carry a named element (e.g. the boat name)
    /// that can be targeted later for in-place update without losing the
    /// numbered row visual treatment.
    /// </summary>
    private static View BuildStepRow(int number, Microsoft.Maui.Controls.Label label, bool accentRed = false)
    {
        var isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
        // Overwrites any colour or wrapping the caller set on the label, including on the
        // boat-name labels.
        label.TextColor     = Color.FromArgb(isDark ? "#E8EDF5" : "#0F1A2E");
        label.LineBreakMode = LineBreakMode.WordWrap;

        // Red cards use one fixed accent in both themes, while other cards switch accent with the
        // theme. On red cards the badge background is that accent at 18% alpha.
        var accent = accentRed
            ? Color.FromArgb("#D4374A")
            : Color.FromArgb(isDark ? "#C8A96E" : "#D97706");

        // A size of 22 by 22 with a corner radius of 11, half the side, draws the badge as a
        // circle.
        var numBadge = new Microsoft.Maui.Controls.Border
        {
            WidthRequest = 22, HeightRequest = 22,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 11 },
            BackgroundColor = accentRed ? accent.WithAlpha(0.18f) : (isDark ? Color.FromArgb("#1F1810") : Color.FromArgb("#F5EDD8")),
            Content = new Microsoft.Maui.Controls.Label
            {
                Text = number.ToString(),
                FontFamily = "Outfit",
                FontAttributes = FontAttributes.Bold,
                FontSize = 11,
                TextColor = accent,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        };

        var row = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
        };
        row.Add(numBadge, 0, 0);
        // The star column takes the remaining width, so long step text wraps beside the fixed-size
        // badge.
        row.Add(label,    1, 0);
        Microsoft.Maui.Controls.Grid.SetRow(numBadge, 0);
        return row;
    }
}
