/*
 * Builds a modal dialog for AIS collision-alarm settings whose pickers and switches bind two-way
 * to a SettingsViewModel, so each change reaches the view model at once and the dialog has no save
 * step. ShowAsync pushes a new instance over the first window's page unless one is already the
 * topmost modal. Tapping the dimmed overlay, the close glyph or the OK button all go through
 * CloseAsync. Static helpers build the themed labels, sections, pickers and switches that the
 * constructor assembles into a centred card.
 */
using Seltabex.Display.Core;
using Seltabex.Display.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

public sealed class AisAlarmDialog : ContentPage
{
    private AisAlarmDialog(SettingsViewModel vm)
    {
        // Every binding below is a path into this view model, which the child views inherit from
        // the page once they are part of Content.
        BindingContext = vm;
        // The translucent black page background dims whatever page lies beneath the modal.
        BackgroundColor = Colors.Black.WithAlpha(0.55f);

        // The overlay fills the whole grid behind the card, so a tap outside the card closes the
        // dialog.
        BoxView overlay = new() { Color = Colors.Transparent };
        overlay.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await CloseAsync())
        });

        Label title = Text(Strings.Get("SettingsPage_AisAlarm"), 20, true);
        title.VerticalOptions = LayoutOptions.Center;
        Label close = new Label { Text = "✕", FontSize = 18, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        close.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#7A8699"), Color.FromArgb("#8A97AD"));
        Grid closeButton = new()
        {
            WidthRequest = 44,
            HeightRequest = 44,
            Background = Colors.Transparent,
            Children = { close }
        };
        closeButton.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await CloseAsync())
        });
        // The star column gives the title all remaining width, and the auto column keeps the 44 by
        // 44 close target at the right edge.
        Grid header = new() { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        header.Add(title, 0, 0);
        header.Add(closeButton, 1, 0);
        Label intro = Text(Strings.Get("SettingsPage_AisAlarmTekst"), 13);
        intro.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6478"), Color.FromArgb("#8A97AD"));

        // Each picker binds to an options list and to the selected value; the helper shows every
        // option's Label property.
        Picker timePicker = Picker(nameof(SettingsViewModel.AisCollisionMinutesOptions), nameof(SettingsViewModel.SelectedAisCollisionMinutes));
        Picker distancePicker = Picker(nameof(SettingsViewModel.AisPassingDistanceOptions), nameof(SettingsViewModel.SelectedAisPassingDistance));

        VerticalStackLayout alarmChoices = new() { Spacing = 4 };
        alarmChoices.Children.Add(Toggle(nameof(SettingsViewModel.AisCollisionSoundEnabled), Strings.Get("SettingsPage_Lyd_3")));
        alarmChoices.Children.Add(Toggle(nameof(SettingsViewModel.AisCollisionEmailEnabled), Strings.Get("SettingsPage_Email_3")));
        alarmChoices.Children.Add(Toggle(nameof(SettingsViewModel.AisCollisionSmsEnabled), Strings.Get("SettingsPage_Sms_3")));

        Button ok = new()
        {
            Text = Strings.Get("Common_Ok"),
            HorizontalOptions = LayoutOptions.End,
            MinimumWidthRequest = 120,
            CornerRadius = 22,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#0EA5E9")
        };
        ok.Clicked += async (_, _) => await CloseAsync();

        Border card = new()
        {
            Padding = new Thickness(24, 16, 24, 24),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            MaximumWidthRequest = 480,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(16),
            Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Spacing = 14,
                    Children =
                    {
                        header,
                        intro,
                        Section(Strings.Get("AisAlarm_When"), timePicker),
                        Section(Strings.Get("AisAlarm_Passing"), distancePicker),
                        Section(Strings.Get("SettingsPage_AlarmerMed_3"), alarmChoices),
                        ok
                    }
                }
            }
        };
        card.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#FFFFFF"), Color.FromArgb("#0D1525"));
        card.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#D8DEE9"), Color.FromArgb("#1E2A48"));
        // This recognizer has no command, so a tap on the card itself runs nothing.
        card.GestureRecognizers.Add(new TapGestureRecognizer());
        // The overlay is added first, so the card is drawn above it.
        Content = new Grid { Children = { overlay, card } };
    }

    public static async Task ShowAsync(SettingsViewModel vm)
    {
        // With no current application, window or page, the call returns without showing anything.
        if (Application.Current?.Windows.FirstOrDefault()?.Page is not { } page)
            return;
        // Repeated calls, such as a double tap on the opener, would otherwise stack a second
        // dialog; only the top of the modal stack is checked.
        if (page.Navigation.ModalStack.LastOrDefault() is AisAlarmDialog)
            return;
        // Pushed without animation, matching the unanimated pop in CloseAsync.
        await page.Navigation.PushModalAsync(new AisAlarmDialog(vm), false);
    }

    private async Task CloseAsync()
    {
        // Pops only when this dialog is topmost, so a second close request, or one made after
        // another modal was pushed above, leaves the stack alone.
        if (Navigation.ModalStack.LastOrDefault() == this)
            await Navigation.PopModalAsync(false);
    }

    private static Label Text(string text, double size, bool bold = false)
    {
        Label label = new() { Text = text, FontFamily = "Outfit", FontSize = size, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None };
        label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        return label;
    }

    private static View Section(string heading, View content) => new VerticalStackLayout
    {
        Spacing = 4,
        Children = { Text(heading, 14, true), content }
    };

    private static Picker Picker(string itemsPath, string selectedPath)
    {
        // Items in the bound options lists need a Label property for their display text.
        Picker picker = new() { ItemDisplayBinding = new Binding("Label") };
        picker.SetBinding(Microsoft.Maui.Controls.Picker.ItemsSourceProperty, itemsPath);
        // TwoWay writes the user's choice back into the view model's selected property.
        picker.SetBinding(Microsoft.Maui.Controls.Picker.SelectedItemProperty, new Binding(selectedPath, BindingMode.TwoWay));
        picker.SetAppThemeColor(Microsoft.Maui.Controls.Picker.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        return picker;
    }

    private static View Toggle(string path, string text)
    {
        Switch toggle = new() { VerticalOptions = LayoutOptions.Center };
        // TwoWay lets flipping the switch update the bound enable flag directly.
        toggle.SetBinding(Switch.IsToggledProperty, new Binding(path, BindingMode.TwoWay));
        Label label = Text(text, 15);
        label.VerticalOptions = LayoutOptions.Center;
        return new HorizontalStackLayout { Spacing = 8, Children = { toggle, label } };
    }
}
