// Stand-in: Essentials devices (DeviceInfo, DeviceDisplay, Battery, HapticFeedback, Geolocation) — headless replacement for MAUI, not MAUI itself.
namespace Microsoft.Maui.Devices
{
    public readonly partial struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string _name;
        /// <summary>
        /// A null name throws, as in MAUI, but an empty name is accepted here, where MAUI's
        /// DevicePlatform throws ArgumentException; DeviceIdiom's constructor below does the same.
        /// </summary>
        DevicePlatform(string name) => _name = name ?? throw new ArgumentNullException(nameof(name));
        public static DevicePlatform Android { get; } = new("Android");
        public static DevicePlatform iOS { get; } = new("iOS");
        public static DevicePlatform macOS { get; } = new("macOS");
        public static DevicePlatform MacCatalyst { get; } = new("MacCatalyst");
        public static DevicePlatform tvOS { get; } = new("tvOS");
        public static DevicePlatform Tizen { get; } = new("Tizen");
        public static DevicePlatform WinUI { get; } = new("WinUI");
        public static DevicePlatform watchOS { get; } = new("watchOS");
        public static DevicePlatform Unknown { get; } = new("Unknown");
        public static DevicePlatform Create(string devicePlatform) => new(devicePlatform);
        public bool Equals(DevicePlatform other) => string.Equals(_name, other._name, StringComparison.Ordinal);
        public override bool Equals(object? obj) => obj is DevicePlatform p && Equals(p);
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
        public override string ToString() => _name ?? string.Empty;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public readonly partial struct DeviceIdiom : IEquatable<DeviceIdiom>
    {
        readonly string _name;
        DeviceIdiom(string name) => _name = name ?? throw new ArgumentNullException(nameof(name));
        public static DeviceIdiom Phone { get; } = new("Phone");
        public static DeviceIdiom Tablet { get; } = new("Tablet");
        public static DeviceIdiom Desktop { get; } = new("Desktop");
        public static DeviceIdiom TV { get; } = new("TV");
        public static DeviceIdiom Watch { get; } = new("Watch");
        public static DeviceIdiom Unknown { get; } = new("Unknown");
        public static DeviceIdiom Create(string deviceIdiom) => new(deviceIdiom);
        public bool Equals(DeviceIdiom other) => string.Equals(_name, other._name, StringComparison.Ordinal);
        public override bool Equals(object? obj) => obj is DeviceIdiom p && Equals(p);
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
        public override string ToString() => _name ?? string.Empty;
        public static bool operator ==(DeviceIdiom left, DeviceIdiom right) => left.Equals(right);
        public static bool operator !=(DeviceIdiom left, DeviceIdiom right) => !left.Equals(right);
    }

    public enum DeviceType { Unknown, Physical, Virtual }

    public partial interface IDeviceInfo
    {
        string Model { get; }
        string Manufacturer { get; }
        string Name { get; }
        string VersionString { get; }
        Version Version { get; }
        DevicePlatform Platform { get; }
        DeviceIdiom Idiom { get; }
        DeviceType DeviceType { get; }
    }

    /// <summary>The kiosk: a Windows (WinUI) tablet.</summary>
    public static partial class DeviceInfo
    {
        /// <summary>
        /// Model, manufacturer, platform, idiom and device type are fixed here, whereas MAUI reads
        /// them from the running device; only Name and Version come from the host machine.
        /// </summary>
        sealed class Impl : IDeviceInfo
        {
            public string Model => "Headless Tablet";
            public string Manufacturer => "Seltabex";
            public string Name => Environment.MachineName;
            public string VersionString => Version.ToString();
            public Version Version => Environment.OSVersion.Version;
            public DevicePlatform Platform => DevicePlatform.WinUI;
            public DeviceIdiom Idiom => DeviceIdiom.Tablet;
            public DeviceType DeviceType => DeviceType.Physical;
        }
        public static IDeviceInfo Current { get; } = new Impl();
        public static string Model => Current.Model;
        public static string Manufacturer => Current.Manufacturer;
        public static string Name => Current.Name;
        public static string VersionString => Current.VersionString;
        public static Version Version => Current.Version;
        public static DevicePlatform Platform => Current.Platform;
        public static DeviceIdiom Idiom => Current.Idiom;
        public static DeviceType DeviceType => Current.DeviceType;
    }

    public enum DisplayOrientation { Unknown, Portrait, Landscape }
    public enum DisplayRotation { Unknown, Rotation0, Rotation90, Rotation180, Rotation270 }

    public readonly partial struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation, DisplayRotation rotation, float rate = 0)
        { Width = width; Height = height; Density = density; Orientation = orientation; Rotation = rotation; RefreshRate = rate; }
        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
        public DisplayOrientation Orientation { get; }
        public DisplayRotation Rotation { get; }
        public float RefreshRate { get; }
        public bool Equals(DisplayInfo o) => (Width, Height, Density, Orientation, Rotation, RefreshRate) == (o.Width, o.Height, o.Density, o.Orientation, o.Rotation, o.RefreshRate);
        public override bool Equals(object? obj) => obj is DisplayInfo d && Equals(d);
        public override int GetHashCode() => (Width, Height, Density, Orientation, Rotation, RefreshRate).GetHashCode();
        public static bool operator ==(DisplayInfo left, DisplayInfo right) => left.Equals(right);
        public static bool operator !=(DisplayInfo left, DisplayInfo right) => !left.Equals(right);
        public override string ToString() => $"Height: {Height}, Width: {Width}, Density: {Density}, Orientation: {Orientation}, Rotation: {Rotation}, RefreshRate: {RefreshRate}";
    }

    public partial class DisplayInfoChangedEventArgs : EventArgs
    {
        public DisplayInfoChangedEventArgs(DisplayInfo displayInfo) => DisplayInfo = displayInfo;
        public DisplayInfo DisplayInfo { get; }
    }

    public partial interface IDeviceDisplay
    {
        bool KeepScreenOn { get; set; }
        DisplayInfo MainDisplayInfo { get; }
        event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
    }

    /// <summary>One 1280×800 screen at density 1 (the size the layout pass uses).</summary>
    public static partial class DeviceDisplay
    {
        sealed class Impl : IDeviceDisplay
        {
            /// <summary>
            /// The flag is only stored and changes nothing on any screen, whereas MAUI asks the
            /// system to keep the display awake.
            /// </summary>
            public bool KeepScreenOn { get; set; }
            public DisplayInfo MainDisplayInfo { get; } = new(1280, 800, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
            /// <summary>
            /// Never raised here, so handlers added through DeviceDisplay never run; MAUI raises it
            /// when the display's size, density or rotation changes.
            /// </summary>
            public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged;
        }
        public static IDeviceDisplay Current { get; } = new Impl();
        public static bool KeepScreenOn { get => Current.KeepScreenOn; set => Current.KeepScreenOn = value; }
        public static DisplayInfo MainDisplayInfo => Current.MainDisplayInfo;
        public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged
        { add => Current.MainDisplayInfoChanged += value; remove => Current.MainDisplayInfoChanged -= value; }
    }

    public enum BatteryState { Unknown, Charging, Discharging, Full, NotCharging, NotPresent }
    public enum BatteryPowerSource { Unknown, Battery, AC, Usb, Wireless }
    public enum EnergySaverStatus { Unknown, On, Off }

    public partial interface IBattery
    {
        double ChargeLevel { get; }
        BatteryState State { get; }
        BatteryPowerSource PowerSource { get; }
        EnergySaverStatus EnergySaverStatus { get; }
    }

    /// <summary>The kiosk runs on the boat's mains: full, on AC.</summary>
    public static partial class Battery
    {
        /// <summary>
        /// These readings are fixed and never change, whereas MAUI reports the device's real charge
        /// level, state and power source.
        /// </summary>
        sealed class Impl : IBattery
        {
            public double ChargeLevel => 1.0;
            public BatteryState State => BatteryState.Full;
            public BatteryPowerSource PowerSource => BatteryPowerSource.AC;
            public EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;
        }
        public static IBattery Default { get; } = new Impl();
        public static double ChargeLevel => Default.ChargeLevel;
        public static BatteryState State => Default.State;
        public static BatteryPowerSource PowerSource => Default.PowerSource;
    }

    public enum HapticFeedbackType { Click, LongPress }

    public partial interface IHapticFeedback
    {
        bool IsSupported { get; }
        void Perform(HapticFeedbackType type);
    }

    public static partial class HapticFeedback
    {
        sealed class Impl : IHapticFeedback
        {
            public bool IsSupported => false;
            /// <summary>
            /// Does nothing for either type; MAUI plays the click or long-press vibration on
            /// devices that support it.
            /// </summary>
            public void Perform(HapticFeedbackType type) { }
        }
        public static IHapticFeedback Default { get; } = new Impl();
        public static void Perform(HapticFeedbackType type = HapticFeedbackType.Click) => Default.Perform(type);
    }
}

namespace Microsoft.Maui.Devices.Sensors
{
    public partial class Location
    {
        public Location() { }
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public Location(double latitude, double longitude, double altitude) : this(latitude, longitude) => Altitude = altitude;
        /// <summary>
        /// A null point fails here with NullReferenceException on point.Latitude, where MAUI throws
        /// ArgumentNullException.
        /// </summary>
        public Location(Location point) : this(point.Latitude, point.Longitude)
        { Altitude = point.Altitude; Accuracy = point.Accuracy; Timestamp = point.Timestamp; Speed = point.Speed; Course = point.Course; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
        public double? Accuracy { get; set; }
        public double? Speed { get; set; }
        public double? Course { get; set; }
        public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
        public override string ToString() => $"Latitude: {Latitude}, Longitude: {Longitude}, Altitude: {Altitude}";
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public partial class GeolocationRequest
    {
        public GeolocationRequest() { }
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout = default) { DesiredAccuracy = accuracy; Timeout = timeout; }
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public partial interface IGeolocation
    {
        Task<Location?> GetLastKnownLocationAsync();
        Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken);
    }

    /// <summary>The kiosk has no position source of its own (the box gives GPS): nothing to give.</summary>
    public static partial class Geolocation
    {
        /// <summary>
        /// Both calls ignore the request and token and complete at once with null, whereas MAUI
        /// asks the device's location service and can throw when that service is off or not
        /// permitted.
        /// </summary>
        sealed class Impl : IGeolocation
        {
            public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult<Location?>(null);
            public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult<Location?>(null);
        }
        public static IGeolocation Default { get; } = new Impl();
        public static Task<Location?> GetLastKnownLocationAsync() => Default.GetLastKnownLocationAsync();
        public static Task<Location?> GetLocationAsync() => Default.GetLocationAsync(new GeolocationRequest(), default);
        public static Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken = default) => Default.GetLocationAsync(request, cancelToken);
    }
}
