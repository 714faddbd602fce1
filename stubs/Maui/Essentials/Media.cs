// Stand-in: Essentials media, networking, authentication and accessibility — headless replacement for MAUI, not MAUI itself.
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.Media
{
    public partial class MediaPickerOptions
    {
        public string? Title { get; set; }
        public int SelectionLimit { get; set; } = 1;
        public int? MaximumWidth { get; set; }
        public int? MaximumHeight { get; set; }
        public int CompressionQuality { get; set; } = 100;
        public bool RotateImage { get; set; }
        public bool PreserveMetaData { get; set; } = true;
    }

    public partial interface IMediaPicker
    {
        bool IsCaptureSupported { get; }
        Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null);
        Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null);
        Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null);
        Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null);
        Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null);
    }

    /// <summary>The kiosk's photo library and camera: empty until the host puts image files in it (the screen host's
    /// <c>photo FILE…</c>); a pick returns the library's photos, a capture the latest; with none, every pick and capture
    /// comes back cancelled (null / empty).</summary>
    public static partial class MediaPicker
    {
        static readonly List<string> Library = new();

        /// <summary>Not MAUI: puts an image file into the tablet's photo library (what the camera then sees, too).</summary>
        public static void AddToLibrary(string path) { lock (Library) Library.Add(Path.GetFullPath(path)); }
        /// <summary>Not MAUI: empties the photo library.</summary>
        public static void ClearLibrary() { lock (Library) Library.Clear(); }
        /// <summary>Not MAUI: the library's files, oldest first.</summary>
        public static IReadOnlyList<string> LibraryFiles { get { lock (Library) return Library.ToList(); } }

        static List<FileResult> Latest(int count)
        {
            var files = LibraryFiles.Where(File.Exists).ToList();
            return files.Skip(count > 0 ? Math.Max(0, files.Count - count) : 0).Select(f => new FileResult(f)).ToList();
        }

        sealed class Impl : IMediaPicker
        {
            public bool IsCaptureSupported => true;
            /// <summary>
            /// PickPhotoAsync and CapturePhotoAsync show no UI and ignore the options: each returns
            /// the newest library file that still exists, or null, whereas MAUI returns the photo
            /// the user picks or takes.
            /// </summary>
            public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(Latest(1).FirstOrDefault());
            // SelectionLimit 0 or less: no limit.
            public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => Task.FromResult(Latest(options?.SelectionLimit ?? 1));
            public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(Latest(1).FirstOrDefault());
            /// <summary>
            /// No video is ever available: both calls give null at once, whereas MAUI lets the user
            /// pick or record one.
            /// </summary>
            public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
            public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
        }
        public static IMediaPicker Default { get; } = new Impl();
        public static bool IsCaptureSupported => Default.IsCaptureSupported;
        public static Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Default.PickPhotoAsync(options);
        public static Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Default.CapturePhotoAsync(options);
    }

    public partial class Locale
    {
        internal Locale(string language, string country, string name, string id) { Language = language; Country = country; Name = name; Id = id; }
        public string Language { get; }
        public string Country { get; }
        public string Name { get; }
        public string Id { get; }
    }

    public partial class SpeechOptions
    {
        public Locale? Locale { get; set; }
        public float? Pitch { get; set; }
        public float? Rate { get; set; }
        public float? Volume { get; set; }
    }

    public partial interface ITextToSpeech
    {
        Task<IEnumerable<Locale>> GetLocalesAsync();
        Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default);
    }

    public static partial class TextToSpeech
    {
        sealed class Impl : ITextToSpeech
        {
            static readonly Locale[] Locales = { new("da", "DK", "Dansk", "da-DK"), new("en", "US", "English", "en-US"), new("de", "DE", "Deutsch", "de-DE") };
            public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult<IEnumerable<Locale>>(Locales);
            /// <summary>
            /// This only writes a console line and completes at once, ignoring pitch, rate, volume
            /// and the token; MAUI speaks the text aloud and completes when the speech ends.
            /// </summary>
            public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
            {
                Console.WriteLine($"[tts] speak ({options?.Locale?.Id ?? "default"}) {text}");
                return Task.CompletedTask;
            }
        }
        public static ITextToSpeech Default { get; } = new Impl();
        public static Task<IEnumerable<Locale>> GetLocalesAsync() => Default.GetLocalesAsync();
        public static Task SpeakAsync(string text, CancellationToken cancelToken = default) => Default.SpeakAsync(text, null, cancelToken);
        public static Task SpeakAsync(string text, SpeechOptions? options, CancellationToken cancelToken = default) => Default.SpeakAsync(text, options, cancelToken);
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }
    public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

    public partial class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        { NetworkAccess = access; ConnectionProfiles = connectionProfiles; }
        public NetworkAccess NetworkAccess { get; }
        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }

    public partial interface IConnectivity
    {
        IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
        NetworkAccess NetworkAccess { get; }
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }

    /// <summary>The kiosk is on the boat's Wi-Fi with internet.</summary>
    public static partial class Connectivity
    {
        /// <summary>
        /// Wi-Fi with internet is fixed and ConnectivityChanged is never raised, whereas MAUI
        /// reports the live network and raises the event when it changes.
        /// </summary>
        sealed class Impl : IConnectivity
        {
            public IEnumerable<ConnectionProfile> ConnectionProfiles { get; } = new[] { ConnectionProfile.WiFi };
            public NetworkAccess NetworkAccess => NetworkAccess.Internet;
            public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
        }
        public static IConnectivity Current { get; } = new Impl();
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => Current.ConnectionProfiles;
        public static NetworkAccess NetworkAccess => Current.NetworkAccess;
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        { add => Current.ConnectivityChanged += value; remove => Current.ConnectivityChanged -= value; }
    }
}

namespace Microsoft.Maui.Authentication
{
    /// <summary>Not used by the app; here because MAUI's implicit usings import the namespace.</summary>
    public partial class WebAuthenticatorResult
    {
        public Dictionary<string, string> Properties { get; } = new();
    }
}

namespace Microsoft.Maui.Accessibility
{
    public partial interface ISemanticScreenReader { void Announce(string text); }

    public static partial class SemanticScreenReader
    {
        sealed class Impl : ISemanticScreenReader
        {
            /// <summary>
            /// The text is printed to the console, where MAUI hands it to the platform screen
            /// reader.
            /// </summary>
            public void Announce(string text) => Console.WriteLine($"[screenreader] {text}");
        }
        public static ISemanticScreenReader Default { get; } = new Impl();
        public static void Announce(string text) => Default.Announce(text);
    }
}
