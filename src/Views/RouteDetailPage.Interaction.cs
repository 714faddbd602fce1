/*
 * Drives the interactive parts of a trip page. It pushes the route line, per-point speeds and
 * markers into an embedded browser through JavaScript calls, and keeps a slider index in step with
 * a readout, three charts and the map's playback position, with a timer that can advance the
 * slider on its own. It also loads, uploads, views and deletes trip photos through _api, and it
 * can merge the trip with the previous one, end an open trip, and edit the trip's notes and
 * voyage. Merging, ending, saving notes and assigning a voyage raise TripChanged. Merging and
 * ending also reload the page via LoadAsync. A counter, _photoLoad, makes sure only the newest
 * photo load writes to the strip.
 */
using System.Text.Json;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.Views;

/// <summary>
/// One trip on a map: the route panel, scrubbable speed/wind/engine charts with playback,
/// photos, and the logbook — notes and voyage.
/// </summary>
public partial class RouteDetailPage : ContentPage
{
    /// <summary>
    /// Sends the route as two parallel arrays with the same index per point, then sends the markers
    /// in a second script call. Every script starts with a window.SeltabexRoute check, so nothing
    /// runs until the page script has defined that object.
    /// </summary>
    async Task LoadRouteIntoBrowserAsync()
    {
        // The flag is cleared before the first await, so it is already false while the script
        // calls are still running.
        _pendingRouteLoad = false;
        // Coordinates go out as [lon, lat] pairs, longitude first. The speed array gets one entry
        // per point, with 0.0 where Sog is missing, so its indexes match the line's.
        string lineLiteral = JsonSerializer.Serialize(_points.Select(p => new[] { p.Lon, p.Lat }));
        string sogLiteral = JsonSerializer.Serialize(_points.Select(p => p.Sog ?? 0.0));
        await Browser.EvaluateJavaScriptAsync($"window.SeltabexRoute && window.SeltabexRoute.loadRoute({lineLiteral}, {sogLiteral});");

        // Encounters and event markers captured while under way.
        var markers = new List<object>();
        // A null summary gives no AIS or event markers, but the setMarkers call below still runs,
        // with an empty array.
        foreach (TripAisEncounter e in _summary?.Ais ?? [])
            markers.Add(new { lon = e.Lon, lat = e.Lat, type = "ais" });
        foreach (TripEventData ev in _summary?.Events ?? [])
        {
            // The pattern both skips events that lack a coordinate and unwraps the nullable values
            // into lat and lon.
            if (ev.Lat is not double lat || ev.Lon is not double lon) continue;
            // Only these three event kinds become markers; every other kind is dropped.
            if (ev.Kind is not ("alarm" or "depart" or "arrive")) continue;
            markers.Add(new { lon, lat, type = ev.Kind });
        }
        // setMarkers gets its own existence check, separate from the route object's, so a page
        // script without it just skips this call.
        await Browser.EvaluateJavaScriptAsync(
            "window.SeltabexRoute && window.SeltabexRoute.setMarkers && window.SeltabexRoute.setMarkers(" +
            JsonSerializer.Serialize(markers) + ");");
    }

    // --- Scrubbing -----------------------------------------------------------

    void OnScrubValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Without this guard, an empty list would make the upper bound -1, and Math.Clamp throws
        // when min is greater than max.
        if (_points.Count == 0) return;
        // The slider's double value is rounded to the nearest point index and kept in range.
        // Math.Round rounds halves to even, so 4.5 gives 4 and 5.5 gives 6. A value of 120.7 with
        // 100 points clamps to 99.
        int index = Math.Clamp((int)Math.Round(e.NewValue), 0, _points.Count - 1);
        UpdateScrub(index);
        // The map update is fire-and-forget; the scrub readout does not wait for the browser.
        _ = Browser.EvaluateJavaScriptAsync(
            $"window.SeltabexRoute && window.SeltabexRoute.setPlaybackIndex({index});");
    }

    /// <summary>
    /// Expects an index already in range, as OnScrubValueChanged ensures. It fills the time and
    /// value labels from that point and moves every chart's cursor.
    /// </summary>
    void UpdateScrub(int index)
    {
        TripPoint point = _points[index];

        // Local is applied to the point's timestamp before formatting; HH gives a 24-hour clock.
        ScrubTimeLabel.Text = Local(point.Ts).ToString("HH:mm");

        // Only readings the point has are shown. For example, Sog 5.24 and Dep 12.3 with no
        // engines or wind give "5.2 kn · 12.3 m".
        var parts = new List<string>();
        if (point.Sog is { } sog) parts.Add($"{sog:0.0} kn");
        if (point.Dep is { } depth) parts.Add($"{depth:0.0} m");
        // RPM comes only from the first engine in the list, and only when it is above zero.
        if (point.Engines is { Count: > 0 } engines && engines[0].Rpm is { } rpm && rpm > 0)
            parts.Add($"{rpm:0} rpm");
        // Wind speed appears only when Ws is set. The compass direction is added in front of it
        // only when Wd is also present.
        if (point.Ws is { } ws)
            parts.Add($"{(point.Wd is { } wd ? WeatherCodeMapper.CompassAbbreviation(wd) + " " : "")}{ws:0} m/s");
        ScrubValuesLabel.Text = string.Join(" · ", parts);

        // The cursor is stored on the three chart objects, and then each chart view is invalidated
        // so it redraws at the new index.
        foreach (var chart in new[] { _speedChart, _windChart, _rpmChart }) chart.Cursor = index;
        SpeedChart.Invalidate();
        WindChart.Invalidate();
        RpmChart.Invalidate();
    }

    // --- Playback --------------------------------------------------------------

    void BuildSpeedButtons()
    {
        // Both collections are emptied so a rebuild does not duplicate buttons. Position i in
        // _speedButtons must stay matched to SpeedOptions[i], because RefreshSpeedButtonStyles
        // reads them by the same index.
        SpeedButtonsContainer.Children.Clear();
        _speedButtons.Clear();
        foreach (int speed in SpeedOptions)
        {
            var label = new Label
            {
                Text = $"{speed}×",
                FontFamily = "DMMonoLight",
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            var button = new Border
            {
                HeightRequest = 36,
                Padding = new Thickness(14, 0),
                StrokeShape = new RoundRectangle { CornerRadius = 18 },
                StrokeThickness = 1,
                Content = label
            };
            var tap = new TapGestureRecognizer();
            // Each foreach pass has its own speed variable, so each button's handler keeps its own
            // multiplier.
            tap.Tapped += (_, _) => { _speedMultiplier = speed; RefreshSpeedButtonStyles(); };
            button.GestureRecognizers.Add(tap);
            _speedButtons.Add(button);
            SpeedButtonsContainer.Children.Add(button);
        }
        // Styles the fresh buttons so the current multiplier shows as selected right away.
        RefreshSpeedButtonStyles();
    }

    void RefreshSpeedButtonStyles()
    {
        // The theme is read each time this runs, so the colours only change with the theme when
        // this is called again.
        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        Color accent = Color.FromArgb(dark ? "#C8A96E" : "#D97706");
        for (int i = 0; i < SpeedOptions.Length; i++)
        {
            bool selected = SpeedOptions[i] == _speedMultiplier;
            var button = _speedButtons[i];
            button.BackgroundColor = selected
                ? Color.FromArgb(dark ? "#1F1810" : "#F5EDD8")
                : Colors.Transparent;
            // Unselected buttons use the page's Divider stroke and Muted text colours.
            button.Stroke = selected ? accent : Divider;
            ((Label)button.Content).TextColor = selected ? accent : Muted;
        }
    }

    void OnPlayPauseTapped(object? sender, TappedEventArgs e)
    {
        // A non-null timer is what marks playback as running; this handler toggles on that alone.
        if (_playbackTimer != null) StopPlayback(); else StartPlayback();
    }

    void StartPlayback()
    {
        if (_points.Count == 0) return;
        // If the slider is already at the end, playback restarts from the first point.
        if (ScrubSlider.Value >= ScrubSlider.Maximum) ScrubSlider.Value = 0;
        PlayPauseIcon.Text = "⏸";
        // AutoReset keeps the timer firing every PlaybackTickInterval until StopPlayback disposes
        // it.
        _playbackTimer = new System.Timers.Timer(PlaybackTickInterval.TotalMilliseconds) { AutoReset = true };
        // Elapsed fires off the UI thread, so each tick is sent to the main thread before it
        // touches the slider.
        _playbackTimer.Elapsed += (_, _) => MainThread.BeginInvokeOnMainThread(AdvancePlayback);
        _playbackTimer.Start();
    }

    void StopPlayback()
    {
        // Returns early when nothing is playing, so calling it more than once is harmless.
        if (_playbackTimer == null) return;
        _playbackTimer.Stop();
        _playbackTimer.Dispose();
        _playbackTimer = null;
        PlayPauseIcon.Text = "▶";
    }

    void AdvancePlayback()
    {
        // Each tick moves forward by half a point per unit of multiplier. At 4× that is 2 points
        // per tick; at 1× it is 0.5, so the rounded index changes every second tick.
        double next = ScrubSlider.Value + _speedMultiplier * 0.5;
        // Reaching or passing the end puts the slider exactly on its maximum, so the last point is
        // shown, and then playback stops.
        if (next >= ScrubSlider.Maximum)
        {
            ScrubSlider.Value = ScrubSlider.Maximum;
            StopPlayback();
            return;
        }
        ScrubSlider.Value = next;
    }

    // --- Photos ------------------------------------------------------------------

    int _photoLoad;   // the newest load fills the strip; an older one still awaiting gives up

    /// <summary>
    /// Lists a trip's photos, then fetches and adds each image one at a time. After every await it
    /// compares its own number with _photoLoad and gives up if a newer load has started.
    /// </summary>
    async Task LoadPhotosAsync()
    {
        TripSummary? trip = _trip;
        if (trip == null) return;

        int load = ++_photoLoad;
        // The strip is cleared before the fetch, so it stays empty while the list is loading or if
        // the fetch fails.
        PhotoStrip.Children.Clear();
        List<TripPhoto>? photos = await _api.GetTripPhotosAsync(trip.Id);
        if (load != _photoLoad) return;
        if (photos == null)
        {
            // null = not fetched (offline / failed) — distinct from an empty trip.
            SetPhotoStatus(Strings.Get("Trip_PhotosOffline") + (string.IsNullOrWhiteSpace(_api.LastError) ? "" : $" ({_api.LastError})"));
            return;
        }
        // A null status hides the label, so any earlier offline or failure message disappears once
        // photos arrive.
        SetPhotoStatus(photos.Count == 0 ? Strings.Get("Trip_NoPhotos") : null);

        // Photos are ordered by when they were taken, or by upload time when that is missing.
        foreach (TripPhoto photo in photos.OrderBy(p => p.TakenUtc ?? p.UploadedUtc))
        {
            // Images are fetched one after another. Thumbnails appear one by one, and a stale load
            // stops between two fetches.
            byte[]? bytes = await _api.GetTripPhotoBytesAsync(trip.Id, photo.Id);
            if (load != _photoLoad) return;
            // A photo whose bytes cannot be fetched is left out without any message.
            if (bytes == null) continue;

            var image = new Image
            {
                Source = ImageSource.FromStream(() => new MemoryStream(bytes)),
                Aspect = Aspect.AspectFill,
                WidthRequest = 120,
                HeightRequest = 120
            };
            var frame = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                StrokeThickness = 0,
                Content = image
            };
            var tap = new TapGestureRecognizer();
            // The full-size view reuses the bytes already fetched instead of downloading them
            // again.
            tap.Tapped += async (_, _) => await OpenPhotoAsync(photo, bytes);
            frame.GestureRecognizers.Add(tap);
            PhotoStrip.Children.Add(frame);
        }
    }

    void SetPhotoStatus(string? text)
    {
        PhotoStatusLabel.Text = text ?? "";
        // A null or empty text hides the label completely rather than leaving a blank line.
        PhotoStatusLabel.IsVisible = !string.IsNullOrEmpty(text);
    }

    async void OnAddPhotoTapped(object? sender, TappedEventArgs e)
    {
        TripSummary? trip = _trip;
        if (trip == null) return;

        // Multi-select from the picker; shrink on our end rather than uploading full
        // camera originals.
        List<FileResult>? files;
        try
        {
            // The picker itself shrinks images to PhotoMaxSide and recompresses them, and it
            // allows at most ten images per pick.
            var options = new MediaPickerOptions
            {
                Title = Strings.Get("Trip_AddPhoto"),
                SelectionLimit = 10,
                MaximumWidth = PhotoMaxSide,
                MaximumHeight = PhotoMaxSide,
                CompressionQuality = 82,
                RotateImage = true
            };
            files = (await MediaPicker.Default.PickPhotosAsync(options))?.ToList();
        }
        catch (Exception ex)
        {
            SetPhotoStatus(Strings.Format("Trip_PhotoFailed", ex.Message));
            return;
        }
        // A cancelled pick, or one that returns no files, ends the handler with no message.
        if (files is not { Count: > 0 }) return;

        // The button stays disabled while uploads run, so a second batch cannot start alongside
        // this one.
        AddPhotoButton.IsEnabled = false;
        var failed = new List<string?>();
        try
        {
            // Uploads run one at a time, and the status shows a 1-based position such as 2 of 5.
            for (int i = 0; i < files.Count; i++)
            {
                FileResult? file = files[i];
                if (file == null) continue;
                SetPhotoStatus(Strings.Format("Trip_PhotoUploading", i + 1, files.Count));
                await using Stream stream = await file.OpenReadAsync();
                // When the picker reports no content type, the upload is sent as JPEG.
                string content = string.IsNullOrWhiteSpace(file.ContentType) ? "image/jpeg" : file.ContentType;
                (bool ok, string? error) = await _api.UploadTripPhotoAsync(trip.Id, stream, content);
                // A refused upload is recorded and the loop goes on to the next file.
                if (!ok) failed.Add(error);
            }
        }
        catch (Exception ex)
        {
            // An exception, unlike a refused upload, ends the loop, and any files after it are not
            // uploaded.
            failed.Add(ex.Message);
        }
        finally
        {
            AddPhotoButton.IsEnabled = true;
        }

        await LoadPhotosAsync();
        // This runs after the reload because LoadPhotosAsync sets the status itself and would
        // overwrite the error. Only the first error is shown.
        if (failed.Count > 0) SetPhotoStatus(Strings.Format("Trip_PhotoFailed", failed[0]));
    }

    // Full-size view with delete, shown modally.
    async Task OpenPhotoAsync(TripPhoto photo, byte[] bytes)
    {
        // Builds the viewer page in code: a bar with Close and Delete buttons on the top row, and
        // the image filling the row below.
        var page = new ContentPage { BackgroundColor = Colors.Black };
        var close = new Button { Text = Strings.Get("Common_Close"), HorizontalOptions = LayoutOptions.Start };
        var delete = new Button { Text = Strings.Get("Trip_DeletePhoto"), HorizontalOptions = LayoutOptions.End };
        var bar = new Grid { Padding = new Thickness(16, 12) };
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.Add(close, 0, 0);
        bar.Add(delete, 1, 0);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.Add(bar, 0, 0);
        grid.Add(new Image
        {
            Source = ImageSource.FromStream(() => new MemoryStream(bytes)),
            Aspect = Aspect.AspectFit
        }, 0, 1);
        page.Content = grid;

        // Close pops the modal without animation, matching how it was pushed.
        close.Clicked += async (_, _) => await Navigation.PopModalAsync(false);
        delete.Clicked += async (_, _) =>
        {
            // The confirmation dialog is shown from the modal page so it appears above the photo.
            if (!await page.DisplayAlert(Strings.Get("Trip_DeletePhoto"),
                    Strings.Get("Trip_DeletePhotoConfirm"), Strings.Get("Trip_DeletePhoto"), Strings.Get("Common_Cancel")))
                return;
            TripSummary? trip = _trip;
            // When _trip is null, the check fails before any API call, and the failure alert is
            // shown.
            bool ok = trip != null && await _api.DeleteTripPhotoAsync(trip.Id, photo.Id);
            if (ok)
            {
                // The viewer is closed before reloading, so the refreshed strip without the
                // deleted photo is what the user sees.
                await Navigation.PopModalAsync(false);
                await LoadPhotosAsync();
            }
            else
            {
                await page.DisplayAlert(Strings.Get("Trip_DeletePhoto"), _api.LastError ?? "", Strings.Get("Common_Ok"));
            }
        };

        await Navigation.PushModalAsync(page, false);
    }

    // --- Merge with previous ----------------------------------------------------

    async void OnMergeTapped(object? sender, TappedEventArgs e)
    {
        TripSummary? trip = _trip;
        if (trip == null) return;
        if (!await DisplayAlert(Strings.Get("Trip_Merge"), Strings.Get("Trip_MergeConfirm"),
                Strings.Get("Trip_Merge"), Strings.Get("Common_Cancel"))) return;

        (TripSummary? merged, string? error) = await _api.MergeTripWithPreviousAsync(trip.Id);
        // A null merged trip means the merge failed; the error text may be null and is shown as
        // empty.
        if (merged == null)
        {
            await DisplayAlert(Strings.Get("Trip_Merge"), Strings.Format("Trip_MergeFailed", error ?? ""), Strings.Get("Common_Ok"));
            return;
        }

        // The merged trip replaces this one — reload the page with it.
        _trip = merged;
        // Listeners are told before the reload, because the trip they knew has been replaced by
        // the merged one.
        TripChanged?.Invoke();
        Browser.Source = null;            // the route must be re-painted
        // The flag is reset together with the browser source so the page treats the route as not
        // yet loaded.
        _routeLoadedInBrowser = false;
        await LoadAsync();
    }

    // --- End the open trip -------------------------------------------------------

    async void OnEndTripClicked(object? sender, TappedEventArgs e)
    {
        if (!await DisplayAlert(Strings.Get("Route_EndTripTitle"), Strings.Get("Route_EndTripConfirm"),
                Strings.Get("Route_EndTrip"), Strings.Get("Common_Cancel")))
            return;

        // The button is disabled while the request runs so the end cannot be sent twice.
        EndTripButton.IsEnabled = false;
        bool ended = await _api.EndOpenTripAsync();
        EndTripButton.IsEnabled = true;

        if (ended)
        {
            // The trip is now complete — refresh this page and notify listeners.
            TripChanged?.Invoke();
            // Listeners are notified and the page reloads only when the server confirms the trip
            // has ended.
            await LoadAsync();
            return;
        }
        await DisplayAlert(Strings.Get("Route_EndTripTitle"),
            Strings.Get("Route_EndTripFailed") + (string.IsNullOrWhiteSpace(_api.LastError) ? "" : "\n" + _api.LastError),
            Strings.Get("Common_Ok"));
    }

    // --- Logbook (notes, voyage) -------------------------------------------------

    void PopulateLogbook(TripSummary trip)
    {
        _savedNotes = trip.Notes ?? "";
        // TextChanged handling is paused while the editor is filled from the trip. Note state is
        // worked out once, just after.
        _suppressNoteChange = true;
        NotesEditor.Text = _savedNotes;
        _suppressNoteChange = false;
        UpdateVoyageLabel(trip);
        UpdateNoteState();
    }

    void UpdateVoyageLabel(TripSummary trip) =>
        VoyageLabel.Text = string.IsNullOrWhiteSpace(trip.VoyageName)
            ? Strings.Get("Route_NoVoyage") : trip.VoyageName!;

    void UpdateNoteState()
    {
        // The editor text counts as changed when it differs from the last saved text, with null
        // treated as empty.
        bool dirty = (NotesEditor.Text ?? "") != _savedNotes;
        SaveNoteButton.IsVisible = dirty;
        NoteHintLabel.Text = dirty ? Strings.Get("Route_NoteUnsaved") : "";
        // Editing again hides any leftover "saved" confirmation.
        if (dirty) NoteSavedLabel.IsVisible = false;
    }

    void OnNotesTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressNoteChange) return;
        UpdateNoteState();
    }

    // Save / Enter applies the note.
    async void OnNotesCompleted(object? sender, EventArgs e) => await SaveNotesAsync();
    async void OnSaveNoteTapped(object? sender, TappedEventArgs e) => await SaveNotesAsync();

    /// <summary>
    /// The Enter key and the Save button both end up here. Text equal to the saved notes returns
    /// early, so a repeat trigger after a save does nothing.
    /// </summary>
    async Task SaveNotesAsync()
    {
        TripSummary? trip = _trip;
        if (trip == null) return;
        string text = NotesEditor.Text ?? "";
        if (text == _savedNotes) return;

        SaveNoteButton.IsVisible = false;
        NoteHintLabel.Text = Strings.Get("Route_NoteSaving");

        // Text that is empty or only whitespace is sent as null, which clears the note.
        bool ok = await _api.SetTripNotesAsync(trip.Id, string.IsNullOrWhiteSpace(text) ? null : text);
        if (!ok)
        {
            NoteHintLabel.Text = Strings.Get("Route_NoteSaveFailed")
                + (string.IsNullOrWhiteSpace(_api.LastError) ? "" : $" ({_api.LastError})");
            SaveNoteButton.IsVisible = true;
            return;
        }

        // Local state changes only after the server accepts the note. The editor keeps the text as
        // typed, while the trip stores null for blank text.
        _savedNotes = text;
        trip.Notes = string.IsNullOrWhiteSpace(text) ? null : text;
        NoteHintLabel.Text = "";
        NoteSavedLabel.IsVisible = true;
        TripChanged?.Invoke();
        // The "saved" label hides itself after two seconds, or sooner if UpdateNoteState runs
        // because of new edits.
        await Task.Delay(2000);
        NoteSavedLabel.IsVisible = false;
    }

    async void OnVoyageTapped(object? sender, TappedEventArgs e)
    {
        TripSummary? trip = _trip;
        if (trip == null) return;

        // The voyage list is fetched again each time the sheet opens; a failed fetch gives an
        // empty list.
        _voyages = await _api.GetVoyagesAsync() ?? [];

        var options = new List<string>();
        // "Remove from voyage" is offered only when the trip belongs to a voyage, and the current
        // voyage is left out of the choices.
        if (trip.VoyageId != null) options.Add(Strings.Get("Route_RemoveFromVoyage"));
        options.AddRange(_voyages.Where(v => v.Id != trip.VoyageId).Select(v => v.Name));

        string cancel = Strings.Get("Common_Cancel");
        // "New voyage" is always the last option, after the existing voyage names.
        string? choice = await DisplayActionSheet(Strings.Get("Route_Voyage"), cancel, null,
            options.Append(Strings.Get("Route_NewVoyage")).ToArray());
        // Dismissing the sheet gives null, which is treated like Cancel.
        if (choice == null || choice == cancel) return;

        if (choice == Strings.Get("Route_NewVoyage"))
        {
            string? name = await DisplayPromptAsync(Strings.Get("Route_NewVoyageTitle"),
                Strings.Get("Route_NewVoyagePrompt"), Strings.Get("Common_Create"), cancel,
                Strings.Get("Route_NewVoyageExample"));
            // A blank or cancelled name ends the flow without creating anything.
            if (string.IsNullOrWhiteSpace(name)) return;

            (long? created, string? error) = await _api.CreateVoyageAsync(name.Trim());
            if (created is not long id)
            {
                await DisplayAlert(Strings.Get("Route_Voyage"), Strings.Format("Route_VoyageCreateFailed", error), Strings.Get("Common_Ok"));
                return;
            }
            // The trimmed name that was sent to the server is also the one shown on the label.
            await AssignVoyageAsync(trip, id, name.Trim());
            return;
        }

        // The chosen text is compared with the option labels, so a voyage named the same as one of
        // them is handled by that branch.
        if (choice == Strings.Get("Route_RemoveFromVoyage"))
        {
            await AssignVoyageAsync(trip, null, null);
            return;
        }

        // Voyages are matched by name; if two share a name, the first is used.
        Voyage? existing = _voyages.FirstOrDefault(v => v.Name == choice);
        if (existing != null) await AssignVoyageAsync(trip, existing.Id, existing.Name);
    }

    /// <summary>
    /// Saves the voyage on the server first and updates the local trip and label only after that
    /// succeeds; null ids clear the assignment.
    /// </summary>
    async Task AssignVoyageAsync(TripSummary trip, long? voyageId, string? voyageName)
    {
        if (!await _api.SetTripVoyageAsync(trip.Id, voyageId))
        {
            await DisplayAlert(Strings.Get("Route_Voyage"),
                Strings.Get("Route_VoyageSaveFailed") + (string.IsNullOrWhiteSpace(_api.LastError) ? "" : "\n" + _api.LastError),
                Strings.Get("Common_Ok"));
            return;
        }
        trip.VoyageId = voyageId;
        trip.VoyageName = voyageName;
        UpdateVoyageLabel(trip);
        TripChanged?.Invoke();
    }

    // --- Teardown ------------------------------------------------------------------

    async void OnCloseClicked(object? sender, TappedEventArgs e) =>
        await Navigation.PopModalAsync(false);

    /// <summary>
    /// Returning true consumes the hardware back press; the page closes its own modal without
    /// animation instead.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = Navigation.PopModalAsync(false);
        return true;
    }
}
