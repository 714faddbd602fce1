/*
 * Adds a photo to the current marina's record. An action sheet offers the camera or the gallery,
 * and the picked FileResult is followed by a caption prompt. The file stream, MIME type and
 * caption then go to _api.UploadMarinaPhotoAsync, and the reply's message or a localized fallback
 * is shown. The method returns without uploading when there is no marina, the sheet is cancelled,
 * the camera is missing or not permitted, no file is picked, or the caption prompt is cancelled.
 * The palette colors, border brushes and GalleriBillede type sit beside this flow in the same
 * partial class.
 */
using Seltabex.Display.Core;

namespace Seltabex.Display.Views;

/// <summary>
/// Detailvisning for én havn.
/// </summary>
public partial class MarinaDetailPage : ContentPage
{
    // Farver der hører til detaljeskærmens paletter.
    private static readonly Color TekstLys = Color.FromArgb("#0F1A2E");
    private static readonly Color TekstMoerk = Color.FromArgb("#E8EDF5");
    private static readonly Color DaempetLys = Color.FromArgb("#5A6373");
    private static readonly Color DaempetMoerk = Color.FromArgb("#8A94A6");
    private static readonly Color AccentLys = Color.FromArgb("#D97706");
    private static readonly Color AccentMoerk = Color.FromArgb("#C8A96E");
    private static readonly Color FladeLys = Color.FromArgb("#E8EAF0");
    private static readonly Color FladeMoerk = Color.FromArgb("#141C30");
    private static readonly Color KantLys = Color.FromArgb("#D0D8E8");
    private static readonly Color KantMoerk = Color.FromArgb("#1A2240");
    private static readonly Color TrykLys = Color.FromArgb("#F6E7C4");
    private static readonly Color TrykMoerk = Color.FromArgb("#243146");
    /// <summary>
    /// The border colors are wrapped in static brushes, so each brush is built once and shared by
    /// every page instance.
    /// </summary>
    private static readonly Brush KantPenselLys = new SolidColorBrush(KantLys);
    private static readonly Brush KantPenselMoerk = new SolidColorBrush(KantMoerk);
    /// <summary>
    /// In this file the delay only times the caption retry: 250 ms times 8 gives a 2000 ms window.
    /// </summary>
    private static readonly TimeSpan ChartReadyDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>Et billede i havnens galleri med en valgfri billedtekst.</summary>
    private sealed class GalleriBillede
    {
        public required ImageSource Kilde { get; init; }
        public string? Tekst { get; init; }
        /// <summary>
        /// A caption of only whitespace counts as having no text.
        /// </summary>
        public bool HarTekst => !string.IsNullOrWhiteSpace(Tekst);
    }

    /// <summary>Tilføjer et billede fra kameraet eller galleriet med en billedtekst og sender det til havnens record.</summary>
    private async void AddPhotoAsync()
    {
        // Without a marina there is no Id to upload to, so nothing is shown at all.
        if (_marina is null)
        {
            return;
        }

        // The trace is cleared before its first entry in this attempt.
        _spor.Clear();
        Spor("start");
        var tagBilledeTxt = Strings.Get("MarinaDetailPage_TagBillede");
        var vaelgBilledeTxt = Strings.Get("MarinaDetailPage_VaelgBillede");
        // The sheet returns the tapped button's text, so both button labels are kept in variables
        // for the comparison below.
        var valg = await DialogHost.DisplayActionSheet(Strings.Get("MarinaDetailPage_TilfoejBillede"), Strings.Get("Common_Cancel"), null, tagBilledeTxt, vaelgBilledeTxt);
        Spor("valg=" + (string.IsNullOrEmpty(valg) ? "(tom)" : valg));
        // Dismissing the sheet can give null or empty, and the cancel button gives its own label;
        // both end the flow.
        if (string.IsNullOrEmpty(valg) || valg == Strings.Get("Common_Cancel"))
        {
            return;
        }
        await LadSkaermenFaldeTilRo();
        FileResult? fil = null;
        try
        {
            // Only the camera label selects capture; any other non-cancel answer opens the gallery
            // picker.
            if (valg == tagBilledeTxt)
            {
                Spor($"kamera={MediaPicker.Default.IsCaptureSupported}");
                if (!MediaPicker.Default.IsCaptureSupported)
                {
                    await DialogHost.DisplayAlert(tagBilledeTxt, Strings.Get("MarinaDetailPage_IntetKamera"), "OK");
                    return;
                }
                if (!await HarKameraTilladelseAsync(tagBilledeTxt))
                {
                    return;
                }
                fil = await TagBilledeAsync();
            }
            else
            {
                fil = await MediaPicker.Default.PickPhotoAsync();
            }
            Spor(fil is null ? "fil=null" : $"fil={fil.FileName} ({fil.ContentType})");
        }
        catch (PermissionException pxe)
        {
            Spor("PermissionException: " + pxe.Message);
            // A PermissionException from either picker ends the flow after offering the settings
            // path with the missing-permission text.
            await AabnIndstillingerHvisOensket(tagBilledeTxt, Strings.Get("MarinaDetailPage_ManglerTilladelse"));
            return;
        }
        catch (Exception ex)
        {
            // Any other picker failure is traced and shown with the exception message appended to
            // the upload-failed text.
            Spor(ex.GetType().Name + ": " + ex.Message);
            await DialogHost.DisplayAlert(tagBilledeTxt, Strings.Get("MarinaDetailPage_UploadFejlede") + "\n\n" + ex.Message, "OK");
            return;
        }
        if (fil is null)
        {
            return; // brugeren annullerede dialogen
        }

        await LadSkaermenFaldeTilRo();
        // The stopwatch separates a prompt that closed immediately from a real user cancel.
        var stopur = System.Diagnostics.Stopwatch.StartNew();
        string? tekst1 = await DialogHost.DisplayPromptAsync(
            Strings.Get("MarinaDetailPage_Billedtekst"),
            Strings.Get("MarinaDetailPage_BilledtekstHjaelp"),
            "OK", "Cancel",
            initialValue: "", maxLength: 120, keyboard: Keyboard.Text);
        Spor($"tekst1={(tekst1 is null ? "null" : "\"" + tekst1 + "\"")} efter {stopur.ElapsedMilliseconds} ms");
        // For example, null after 300 ms triggers a second prompt, while null after 3000 ms is
        // kept and later treated as a cancel.
        if (tekst1 is null && stopur.ElapsedMilliseconds < 1000)
        {
            // Prompten blev lukket med det samme; vent til skærmen er faldet til ro og spørg igen.
            await LadSkaermenFaldeTilRo();
            tekst1 = await DialogHost.DisplayPromptAsync(
                Strings.Get("MarinaDetailPage_Billedtekst"), Strings.Get("MarinaDetailPage_BilledtekstHjaelp"),
                "OK", "Cancel", initialValue: "", maxLength: 120, keyboard: Keyboard.Text);
            Spor($"tekst2={(tekst1 is null ? "null" : "\"" + tekst1 + "\"")} efter {stopur.ElapsedMilliseconds} ms");
            // The timer is not restarted, so the 2000 ms limit covers both prompts together. A
            // second null within it becomes an empty caption and the upload goes ahead.
            if (tekst1 is null && stopur.ElapsedMilliseconds < ChartReadyDelay.TotalMilliseconds * 8)
            {
                tekst1 = "";    // prompten nåede ikke at svare; billedet sendes uden tekst
            }
        }
        if (tekst1 is null)
        {
            return; // brugeren annullerede
        }

        // The button stays disabled while the upload runs and is re-enabled in finally, whatever
        // the outcome.
        AddPhotoButton.IsEnabled = false;
        Spor(Strings.Get("MarinaDetailPage_Sender"));
        try
        {
            // await using disposes the stream once the upload call has finished or thrown.
            await using var stream = await fil.OpenReadAsync();
            // A missing or blank content type falls back to image/jpeg.
            string mime = string.IsNullOrWhiteSpace(fil.ContentType) ? "image/jpeg" : fil.ContentType!;
            var svar = await _api.UploadMarinaPhotoAsync(_marina.Id, stream, mime, tekst1);
            // The reply's own message is preferred whenever it is non-blank, in both the success
            // and the failure branch.
            if (svar.Ok)
            {
                await DialogHost.DisplayAlert(Strings.Get("MarinaDetailPage_TakTitel"),
                    string.IsNullOrWhiteSpace(svar.Besked) ? Strings.Get("MarinaDetailPage_TakBesked") : svar.Besked, "OK");
            }
            else
            {
                await DialogHost.DisplayAlert(Strings.Get("MarinaDetailPage_UploadFejlede"),
                    string.IsNullOrWhiteSpace(svar.Besked) ? Strings.Get("MarinaDetailPage_UploadFejledeProevIgen") : svar.Besked, "OK");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from opening or uploading are only added to the trace; no alert is shown.
            Spor(Strings.Get("MarinaDetailPage_UploadFejlede") + " (" + ex.GetType().Name + ": " + ex.Message + ")");
        }
        finally
        {
            AddPhotoButton.IsEnabled = true;
        }
    }
}
