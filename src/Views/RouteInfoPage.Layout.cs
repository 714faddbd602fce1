/*
 * Builds the page's visual tree in code: a header with a round back button sits above a scroll
 * view holding two stacked columns of cards. Elements the rest of the class reaches are registered
 * by name in the page's name scope, and colors follow the light or dark app theme.
 */
using System;
using Seltabex.Display.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views
{
    public partial class RouteInfoPage : ContentPage
    {
        /// <summary>
        /// Reuses any name scope already on the page, so the names registered below resolve through
        /// it.
        /// </summary>
        private void InitializeComponent()
        {
            INameScope scope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, scope);

            SetThemeColor(this, VisualElement.BackgroundColorProperty, "#EDF0F5", "#07091A");

            var root = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
            };

            // Header with the close button
            var header = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 12,
                Padding = new Thickness(16, 12)
            };
            SetThemeColor(header, VisualElement.BackgroundColorProperty, "#FFFFFF", "#0D1024");

            var backArrow = new Polyline
            {
                Points = new PointCollection { new Point(9, 3), new Point(3, 11), new Point(9, 19) },
                StrokeThickness = 2.5,
                StrokeLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                WidthRequest = 12,
                HeightRequest = 22,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            SetThemeBrush(backArrow, Shape.StrokeProperty, "#D97706", "#C8A96E");

            var closeButton = new Border
            {
                WidthRequest = 40,
                HeightRequest = 40,
                Padding = new Thickness(0),
                StrokeShape = Rounded(20),
                StrokeThickness = 1,
                Content = new Grid { Children = { backArrow } }
            };
            SetThemeColor(closeButton, VisualElement.BackgroundColorProperty, "#F5EDD8", "#1F1810");
            SetThemeBrush(closeButton, Border.StrokeProperty, "#D97706", "#C8A96E");
            AddTap(closeButton, OnCloseClicked);
            header.Add(closeButton, 0);
            root.Add(header, 0, 0);

            PageScroll = Named(scope, "PageScroll", new ScrollView());
            PageColumns = Named(scope, "PageColumns", new Grid { ColumnSpacing = 14, Padding = new Thickness(0) });
            LeftColumn = Named(scope, "LeftColumn", new VerticalStackLayout { Spacing = 0 });

            // Title card
            var titleCard = new VerticalStackLayout { Padding = new Thickness(20, 18, 20, 16), Spacing = 4 };
            SetThemeColor(titleCard, VisualElement.BackgroundColorProperty, "#FFFFFF", "#0D1024");

            NameShowRow = Named(scope, "NameShowRow", new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 12
            });
            TitleLabel = Named(scope, "TitleLabel", new Label
            {
                FontSize = 26,
                FontAttributes = FontAttributes.Bold,
                MaxLines = 2,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            });
            SetThemeColor(TitleLabel, Label.TextColorProperty, "#0F1A2E", "#E8EDF5");
            NameShowRow.Add(TitleLabel, 0);

            RenameIcon = Named(scope, "RenameIcon", new Border
            {
                WidthRequest = 36,
                HeightRequest = 36,
                StrokeShape = Rounded(18),
                StrokeThickness = 0,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 4, 0, 0)
            });
            SetThemeColor(RenameIcon, VisualElement.BackgroundColorProperty, "#DCE8FB", "#1F2A44");
            AddTap(RenameIcon, OnRenameStartTapped);
            NameShowRow.Add(RenameIcon, 1);
            titleCard.Add(NameShowRow);

            NameEditRow = Named(scope, "NameEditRow", new Grid
            {
                IsVisible = false,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            });
            NameEntry = Named(scope, "NameEntry", new Entry { FontSize = 20 });
            NameEntry.Completed += OnRenameSaveClicked;
            NameEditRow.Add(NameEntry, 0);

            var saveButton = new Button
            {
                TextColor = Colors.White,
                FontSize = 14,
                Padding = new Thickness(14, 0),
                HeightRequest = 42
            };
            saveButton.SetBinding(Button.TextProperty, Translate("RouteInfo_Gem"));
            SetThemeColor(saveButton, VisualElement.BackgroundColorProperty, "#D97706", "#C8A96E");
            saveButton.Clicked += OnRenameSaveClicked;
            NameEditRow.Add(saveButton, 1);

            var cancelButton = new Button
            {
                BackgroundColor = Colors.Transparent,
                BorderWidth = 1,
                FontSize = 14,
                Padding = new Thickness(12, 0),
                HeightRequest = 42
            };
            cancelButton.SetBinding(Button.TextProperty, Translate("MapPage_Annuller"));
            SetThemeColor(cancelButton, Button.BorderColorProperty, "#5A6880", "#8A9AB8");
            SetThemeColor(cancelButton, Button.TextColorProperty, "#0F1A2E", "#E8EDF5");
            cancelButton.Clicked += OnRenameCancelClicked;
            NameEditRow.Add(cancelButton, 2);
            titleCard.Add(NameEditRow);

            SubtitleLabel = Named(scope, "SubtitleLabel", new Label { FontSize = 14 });
            SetThemeColor(SubtitleLabel, Label.TextColorProperty, "#5A6880", "#8A9AB8");
            titleCard.Add(SubtitleLabel);
            LeftColumn.Add(titleCard);

            // Plan card
            var planCard = new VerticalStackLayout
            {
                Padding = new Thickness(20, 16),
                Spacing = 12,
                Margin = new Thickness(0, 1, 0, 0)
            };
            SetThemeColor(planCard, VisualElement.BackgroundColorProperty, "#FFFFFF", "#0D1024");

            StatsGrid = Named(scope, "StatsGrid", new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 14
            });
            planCard.Add(StatsGrid);

            var planBorder = new Border
            {
                StrokeShape = Rounded(12),
                StrokeThickness = 1,
                Padding = new Thickness(16, 14)
            };
            SetThemeColor(planBorder, VisualElement.BackgroundColorProperty, "#F7F9FC", "#111833");
            SetThemeBrush(planBorder, Border.StrokeProperty, "#DCE0EA", "#2A3350");

            var planGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(new GridLength(72)), new ColumnDefinition(GridLength.Star) },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12,
                RowSpacing = 12
            };

            var planTitle = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold };
            planTitle.SetBinding(Label.TextProperty, Translate("RouteInfo_PlanTitel"));
            SetThemeColor(planTitle, Label.TextColorProperty, "#3A4560", "#AEB8CC");
            planGrid.Add(planTitle, 0, 0);
            Grid.SetColumnSpan(planTitle, 2);

            // Speed
            var speedCaption = new Label { FontSize = 15, VerticalOptions = LayoutOptions.Center };
            speedCaption.SetBinding(Label.TextProperty, Translate("MapPage_Fart"));
            SetThemeColor(speedCaption, Label.TextColorProperty, "#3A4560", "#C8CEDA");
            planGrid.Add(speedCaption, 0, 1);

            var speedRow = new HorizontalStackLayout { Spacing = 10 };
            var speedBorder = new Border
            {
                StrokeShape = Rounded(8),
                StrokeThickness = 1,
                Padding = new Thickness(10, 0),
                WidthRequest = 96,
                HeightRequest = 44
            };
            SetThemeColor(speedBorder, VisualElement.BackgroundColorProperty, "#FFFFFF", "#1C2647");
            SetThemeBrush(speedBorder, Border.StrokeProperty, "#C3CDDD", "#34406A");

            SpeedEntry = Named(scope, "SpeedEntry", new Entry
            {
                Keyboard = Keyboard.Numeric,
                FontSize = 17,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Colors.Transparent,
                HorizontalTextAlignment = TextAlignment.Center
            });
            SpeedEntry.SetBinding(Entry.PlaceholderProperty, Translate("MapPage_FartPlaceholder"));
            SetThemeColor(SpeedEntry, Entry.TextColorProperty, "#0F1A2E", "#E8EDF5");
            SetThemeColor(SpeedEntry, Entry.PlaceholderColorProperty, "#9AA4B8", "#6A7898");
            SpeedEntry.TextChanged += OnSpeedChanged;
            speedBorder.Content = SpeedEntry;
            speedRow.Add(speedBorder);

            var speedUnit = new Label { FontSize = 15, VerticalOptions = LayoutOptions.Center };
            speedUnit.SetBinding(Label.TextProperty, Translate("RouteInfo_Knob"));
            SetThemeColor(speedUnit, Label.TextColorProperty, "#5A6880", "#8A9AB8");
            speedRow.Add(speedUnit);
            planGrid.Add(speedRow, 1, 1);

            // Departure
            var departureCaption = new Label { FontSize = 15, VerticalOptions = LayoutOptions.Center };
            departureCaption.SetBinding(Label.TextProperty, Translate("RouteInfo_Afgang"));
            SetThemeColor(departureCaption, Label.TextColorProperty, "#3A4560", "#C8CEDA");
            planGrid.Add(departureCaption, 0, 2);

            var departureRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(96))
                },
                ColumnSpacing = 8
            };

            DepartureNowChip = Named(scope, "DepartureNowChip", new Border
            {
                StrokeShape = Rounded(8),
                StrokeThickness = 1,
                HeightRequest = 44,
                Padding = new Thickness(16, 0)
            });
            AddTap(DepartureNowChip, OnDepartureNowTapped);
            DepartureNowLabel = Named(scope, "DepartureNowLabel", new Label
            {
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            });
            DepartureNowLabel.SetBinding(Label.TextProperty, Translate("RouteInfo_Nu"));
            DepartureNowChip.Content = DepartureNowLabel;
            departureRow.Add(DepartureNowChip, 0);

            DepartureDateBorder = Named(scope, "DepartureDateBorder", new Border
            {
                StrokeShape = Rounded(8),
                StrokeThickness = 1,
                Padding = new Thickness(10, 0),
                HeightRequest = 44
            });
            SetThemeColor(DepartureDateBorder, VisualElement.BackgroundColorProperty, "#FFFFFF", "#1C2647");
            SetThemeBrush(DepartureDateBorder, Border.StrokeProperty, "#C3CDDD", "#34406A");
            DepartureDatePicker = Named(scope, "DepartureDatePicker", new DatePicker
            {
                Format = "ddd d. MMM",
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Colors.Transparent
            });
            SetThemeColor(DepartureDatePicker, DatePicker.TextColorProperty, "#0F1A2E", "#E8EDF5");
            DepartureDatePicker.DateSelected += OnDepartureDateSelected;
            DepartureDateBorder.Content = DepartureDatePicker;
            departureRow.Add(DepartureDateBorder, 1);

            DepartureTimeBorder = Named(scope, "DepartureTimeBorder", new Border
            {
                StrokeShape = Rounded(8),
                StrokeThickness = 1,
                Padding = new Thickness(10, 0),
                HeightRequest = 44
            });
            SetThemeColor(DepartureTimeBorder, VisualElement.BackgroundColorProperty, "#FFFFFF", "#1C2647");
            SetThemeBrush(DepartureTimeBorder, Border.StrokeProperty, "#C3CDDD", "#34406A");
            DepartureTimePicker = Named(scope, "DepartureTimePicker", new TimePicker
            {
                Format = "HH:mm",
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Colors.Transparent
            });
            SetThemeColor(DepartureTimePicker, TimePicker.TextColorProperty, "#0F1A2E", "#E8EDF5");
            DepartureTimePicker.PropertyChanged += OnDepartureTimeChanged;
            DepartureTimeBorder.Content = DepartureTimePicker;
            departureRow.Add(DepartureTimeBorder, 2);
            planGrid.Add(departureRow, 1, 2);

            DepartureSummaryLabel = Named(scope, "DepartureSummaryLabel", new Label
            {
                FontSize = 15,
                FontAttributes = FontAttributes.Bold
            });
            SetThemeColor(DepartureSummaryLabel, Label.TextColorProperty, "#8A6D2F", "#C8A96E");
            planGrid.Add(DepartureSummaryLabel, 0, 3);
            Grid.SetColumnSpan(DepartureSummaryLabel, 2);

            // Queue
            QueueRow = Named(scope, "QueueRow", new Grid
            {
                IsVisible = false,
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
                ColumnSpacing = 12,
                RowSpacing = 2
            });
            var queueTitle = new Label
            {
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            queueTitle.SetBinding(Label.TextProperty, Translate("RouteInfo_LaegKlar"));
            SetThemeColor(queueTitle, Label.TextColorProperty, "#0F1A2E", "#E8EDF5");
            QueueRow.Add(queueTitle, 0, 0);

            QueueSwitch = Named(scope, "QueueSwitch", new Switch { VerticalOptions = LayoutOptions.Center });
            SetThemeColor(QueueSwitch, Switch.OnColorProperty, "#D97706", "#C8A96E");
            QueueSwitch.Toggled += OnQueueToggled;
            QueueRow.Add(QueueSwitch, 1, 0);
            Grid.SetRowSpan(QueueSwitch, 2);

            QueueHelpLabel = Named(scope, "QueueHelpLabel", new Label { FontSize = 12.5 });
            QueueHelpLabel.SetBinding(Label.TextProperty, Translate("RouteInfo_LaegKlarHjaelp"));
            SetThemeColor(QueueHelpLabel, Label.TextColorProperty, "#5A6880", "#8A9AB8");
            QueueRow.Add(QueueHelpLabel, 0, 1);
            planGrid.Add(QueueRow, 0, 4);
            Grid.SetColumnSpan(QueueRow, 2);

            // Trip test
            TripTestRow = Named(scope, "TripTestRow", new HorizontalStackLayout { Spacing = 12 });
            var tripTestButton = new Border
            {
                StrokeShape = Rounded(8),
                StrokeThickness = 1,
                Padding = new Thickness(14, 8)
            };
            SetThemeBrush(tripTestButton, Border.StrokeProperty, "#D97706", "#C8A96E");
            AddTap(tripTestButton, OnTripTestTapped);
            var tripTestLabel = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold };
            tripTestLabel.SetBinding(Label.TextProperty, Translate("RouteInfo_ProevNu"));
            SetThemeColor(tripTestLabel, Label.TextColorProperty, "#D97706", "#C8A96E");
            tripTestButton.Content = tripTestLabel;
            TripTestRow.Add(tripTestButton);

            TripTestStatus = Named(scope, "TripTestStatus", new Label
            {
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            });
            SetThemeColor(TripTestStatus, Label.TextColorProperty, "#5A6880", "#8A9AB8");
            TripTestRow.Add(TripTestStatus);
            planGrid.Add(TripTestRow, 0, 5);
            Grid.SetColumnSpan(TripTestRow, 2);

            planBorder.Content = planGrid;
            planCard.Add(planBorder);

            HazardSummaryLabel = Named(scope, "HazardSummaryLabel", new Label
            {
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                IsVisible = false
            });
            AddTap(HazardSummaryLabel, OnHazardSummaryTapped);
            planCard.Add(HazardSummaryLabel);
            LeftColumn.Add(planCard);

            // Actions card
            var actionsCard = new VerticalStackLayout
            {
                Padding = new Thickness(12, 18, 12, 16),
                Spacing = 10,
                Margin = new Thickness(0, 14, 0, 14)
            };
            SetThemeColor(actionsCard, VisualElement.BackgroundColorProperty, "#FFFFFF", "#0D1024");

            ActionsGrid = Named(scope, "ActionsGrid", new Grid { ColumnSpacing = 4 });
            actionsCard.Add(ActionsGrid);

            RemoteNavigationLabel = Named(scope, "RemoteNavigationLabel", new Label
            {
                IsVisible = false,
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center
            });
            RemoteNavigationLabel.SetBinding(Label.TextProperty, Translate("RouteInfo_KunOmBord"));
            SetThemeColor(RemoteNavigationLabel, Label.TextColorProperty, "#5A6880", "#8A9AB8");
            actionsCard.Add(RemoteNavigationLabel);

            ErrorLabel = Named(scope, "ErrorLabel", new Label
            {
                IsVisible = false,
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromArgb("#D4374A")
            });
            actionsCard.Add(ErrorLabel);
            LeftColumn.Add(actionsCard);

            // Weather
            WeatherSection = Named(scope, "WeatherSection", new VerticalStackLayout
            {
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 14)
            });
            SetThemeColor(WeatherSection, VisualElement.BackgroundColorProperty, "#FFFFFF", "#0D1024");

            var weatherHeader = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 12,
                Padding = new Thickness(18, 14)
            };
            SetThemeColor(weatherHeader, VisualElement.BackgroundColorProperty, "#E6ECF5", "#1A2348");

            var weatherIcon = new Label
            {
                Text = "☁",
                FontSize = 20,
                VerticalOptions = LayoutOptions.Center
            };
            SetThemeColor(weatherIcon, Label.TextColorProperty, "#D97706", "#C8A96E");
            weatherHeader.Add(weatherIcon, 0);

            var weatherTitle = new Label
            {
                FontSize = 17,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            weatherTitle.SetBinding(Label.TextProperty, Translate("RouteInfo_VejrOverskrift"));
            SetThemeColor(weatherTitle, Label.TextColorProperty, "#0F1A2E", "#E8EDF5");
            weatherHeader.Add(weatherTitle, 1);
            WeatherSection.Add(weatherHeader);

            WeatherContent = Named(scope, "WeatherContent", new VerticalStackLayout
            {
                Spacing = 14,
                Padding = new Thickness(20, 16, 20, 18)
            });
            WeatherSection.Add(WeatherContent);
            LeftColumn.Add(WeatherSection);
            PageColumns.Add(LeftColumn);

            // Right column
            RightColumn = Named(scope, "RightColumn", new VerticalStackLayout { Spacing = 0 });

            TimelineSection = Named(scope, "TimelineSection", new VerticalStackLayout
            {
                Padding = new Thickness(12, 10, 16, 10)
            });
            SetThemeColor(TimelineSection, VisualElement.BackgroundColorProperty, "#FFFFFF", "#0D1024");

            TimelineStatusLabel = Named(scope, "TimelineStatusLabel", new Label
            {
                FontSize = 13,
                Margin = new Thickness(8, 6),
                IsVisible = false
            });
            SetThemeColor(TimelineStatusLabel, Label.TextColorProperty, "#5A6880", "#8A9AB8");
            TimelineSection.Add(TimelineStatusLabel);

            TimelineList = Named(scope, "TimelineList", new VerticalStackLayout { Spacing = 0 });
            TimelineSection.Add(TimelineList);
            RightColumn.Add(TimelineSection);

            DestinationTitleLabel = Named(scope, "DestinationTitleLabel", new Label
            {
                FontSize = 17,
                Padding = new Thickness(20, 14, 20, 10)
            });
            SetThemeColor(DestinationTitleLabel, Label.TextColorProperty, "#5A6880", "#8A9AB8");
            SetThemeColor(DestinationTitleLabel, VisualElement.BackgroundColorProperty, "#EDF0F5", "#07091A");
            RightColumn.Add(DestinationTitleLabel);

            DestinationList = Named(scope, "DestinationList", new VerticalStackLayout { Spacing = 1 });
            SetThemeColor(DestinationList, VisualElement.BackgroundColorProperty, "#EDF0F5", "#07091A");
            RightColumn.Add(DestinationList);

            LegsSection = Named(scope, "LegsSection", new VerticalStackLayout
            {
                Margin = new Thickness(0, 14, 0, 0),
                Spacing = 1
            });
            RightColumn.Add(LegsSection);

            RightColumn.Add(new BoxView { HeightRequest = 40, Color = Colors.Transparent });
            PageColumns.Add(RightColumn);

            PageScroll.Content = PageColumns;
            root.Add(PageScroll, 0, 1);

            Content = root;
        }

        private static T Named<T>(INameScope scope, string name, T element) where T : Element
        {
            // Registering a name already present in the scope throws, so each name passed in must
            // be unique.
            scope.RegisterName(name, element);
            // Fills StyleId only when it is still null, keeping any value already set.
            element.StyleId ??= name;
            return element;
        }

        private static BindingBase Translate(string key)
            => ((IMarkupExtension<BindingBase>)new TranslateExtension { Key = key }).ProvideValue(new XamlServiceProvider());

        private static RoundRectangle Rounded(double radius)
            => new RoundRectangle { CornerRadius = new CornerRadius(radius) };

        private static void SetThemeColor(BindableObject target, BindableProperty property, string light, string dark)
            => target.SetAppThemeColor(property, Color.FromArgb(light), Color.FromArgb(dark));

        private static void SetThemeBrush(BindableObject target, BindableProperty property, string light, string dark)
            => target.SetAppTheme<Brush>(property, new SolidColorBrush(Color.FromArgb(light)), new SolidColorBrush(Color.FromArgb(dark)));

        private static void AddTap(View view, EventHandler<TappedEventArgs> handler)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += handler;
            view.GestureRecognizers.Add(tap);
        }
    }
}
