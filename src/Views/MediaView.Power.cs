/*
 * Handles a power tap by winding media activity down: it turns off the camera and keep-screen-on,
 * stops capture and audio playback, and switches the fullscreen player to the blocked-app source.
 * Where the controller reports matching state, it also re-syncs the session hotspot listener and
 * clears a power block.
 */
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Plugin.Maui.Audio;
using Seltabex.Display;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using ZXing.Net.Maui;
using Timer = Microsoft.Maui.Dispatching.IDispatcherTimer;
using TapGestureRecognizer = Microsoft.Maui.Controls.TapGestureRecognizer;

namespace Seltabex.Display.Views;

public partial class MediaView : ContentView
{
    private async void OnPowerTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // Raised before the first await and lowered in the finally block, so it stays raised
            // for the whole shutdown, even if a step throws.
            _tts.Reentrant++;
            _cameraOpening = 0;
            _cameraMode = CameraMode.Mute;
            SyncKeepScreenOn(false);
            // Exposure, shutter and control resets run only after the camera is actually closed.
            if (_camera.Opened)
            {
                await _camera.CloseAsync();
                ReleaseManualExposureLock();
                ShutterBackController.SetHidden();
                _controls.Reset();
                _cap.SetEnabled(false);
            }
            _cap.Playing = false;
            _audio.IsPlaying = false;
            _ttsStatus = TtsOffLabelText;

            _fullscreenMedia.Source = new UriMediaSource(BlockedAppUri);
            _fullscreenMedia.Play();

            if (_controller?.CurrentSession is { } session && _controller.CurrentUri is { } uri && StriipeWebSocket.IsStriipeUri(uri))
            {
                SyncSessionHotspotListenOnce(session, quiet: false);
            }

            // Only the first DSettings entry whose Name equals F8Value is passed on. If none
            // matches, no block is changed.
            if (_controller?.F8Value is { } name && DSettings.Where(w => w.Name == name).FirstOrDefault() is { } first)
            {
                _controller.SetPowerBlock(first, false);
            }
        }
        finally
        {
            // Math.Max keeps the counter from going negative if it was lowered elsewhere
            // meanwhile.
            _tts.Reentrant = Math.Max(0, _tts.Reentrant - 1);
        }
    }
}
