// Stand-in: Essentials storage (Preferences in a JSON file, FileSystem, FileResult) — headless replacement for MAUI, not MAUI itself.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Maui.Storage;

public partial interface IPreferences
{
    bool ContainsKey(string key, string? sharedName = null);
    void Remove(string key, string? sharedName = null);
    void Clear(string? sharedName = null);
    void Set<T>(string key, T value, string? sharedName = null);
    T Get<T>(string key, T defaultValue, string? sharedName = null);
}

/// <summary>Kept in FileSystem.AppDataDirectory/preferences.json; a shared name prefixes the key as "name/key".
/// The file is read again when it changed on disk (another process, a test) or the folder moved.</summary>
public static partial class Preferences
{
    sealed class Impl : IPreferences
    {
        readonly object _gate = new();
        JsonObject _values = new();
        string? _path;
        DateTime _stamp;

        static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

        JsonObject Values()
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, "preferences.json");
            var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (path != _path || stamp != _stamp)
            {
                _path = path; _stamp = stamp;
                try { _values = stamp == DateTime.MinValue ? new() : JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new(); }
                catch (JsonException) { _values = new(); }
            }
            return _values;
        }

        void Save()
        {
            File.WriteAllText(_path!, _values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _stamp = File.GetLastWriteTimeUtc(_path!);
        }

        public bool ContainsKey(string key, string? sharedName = null) { lock (_gate) return Values().ContainsKey(Key(key, sharedName)); }

        public void Remove(string key, string? sharedName = null)
        {
            lock (_gate) { if (Values().Remove(Key(key, sharedName))) Save(); }
        }

        public void Clear(string? sharedName = null)
        {
            lock (_gate)
            {
                var values = Values();
                foreach (var k in values.Select(p => p.Key).Where(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                    values.Remove(k);
                Save();
            }
        }

        /// <summary>
        /// This stub stores a value of any type that System.Text.Json can serialize, unlike MAUI,
        /// which throws NotSupportedException for a type outside its supported set (strings, bools,
        /// numbers, DateTime and the like).
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (_gate)
            {
                var values = Values();
                if (value is null) values.Remove(Key(key, sharedName));
                else values[Key(key, sharedName)] = JsonSerializer.SerializeToNode(value);
                Save();
            }
        }

        /// <summary>
        /// For a type MAUI does not support, this stub tries to read the stored value as that type
        /// and gives defaultValue when it can't, where MAUI throws NotSupportedException.
        /// </summary>
        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_gate)
            {
                if (!Values().TryGetPropertyValue(Key(key, sharedName), out var node) || node is null) return defaultValue;
                try { return node.Deserialize<T>() ?? defaultValue; }
                catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return defaultValue; }
            }
        }
    }

    public static IPreferences Default { get; } = new Impl();
    public static bool ContainsKey(string key, string? sharedName = null) => Default.ContainsKey(key, sharedName);
    public static void Remove(string key, string? sharedName = null) => Default.Remove(key, sharedName);
    public static void Clear(string? sharedName = null) => Default.Clear(sharedName);
    public static string? Get(string key, string? defaultValue, string? sharedName = null) => Default.Get(key, defaultValue, sharedName);
    public static bool Get(string key, bool defaultValue, string? sharedName = null) => Default.Get(key, defaultValue, sharedName);
    public static int Get(string key, int defaultValue, string? sharedName = null) => Default.Get(key, defaultValue, sharedName);
    public static long Get(string key, long defaultValue, string? sharedName = null) => Default.Get(key, defaultValue, sharedName);
    public static double Get(string key, double defaultValue, string? sharedName = null) => Default.Get(key, defaultValue, sharedName);
    public static float Get(string key, float defaultValue, string? sharedName = null) => Default.Get(key, defaultValue, sharedName);
    public static DateTime Get(string key, DateTime defaultValue, string? sharedName = null) => Default.Get(key, defaultValue, sharedName);
    public static void Set(string key, string? value, string? sharedName = null) => Default.Set(key, value, sharedName);
    public static void Set(string key, bool value, string? sharedName = null) => Default.Set(key, value, sharedName);
    public static void Set(string key, int value, string? sharedName = null) => Default.Set(key, value, sharedName);
    public static void Set(string key, long value, string? sharedName = null) => Default.Set(key, value, sharedName);
    public static void Set(string key, double value, string? sharedName = null) => Default.Set(key, value, sharedName);
    public static void Set(string key, float value, string? sharedName = null) => Default.Set(key, value, sharedName);
    public static void Set(string key, DateTime value, string? sharedName = null) => Default.Set(key, value, sharedName);
}

public partial interface IFileSystem
{
    string CacheDirectory { get; }
    string AppDataDirectory { get; }
    Task<Stream> OpenAppPackageFileAsync(string filename);
    Task<bool> AppPackageFileExistsAsync(string filename);
}

/// <summary>App-package files are the app's output folder; app data is LocalApplicationData/Seltabex.Display
/// (XDG_DATA_HOME on Linux), the cache a folder in it.</summary>
public static partial class FileSystem
{
    sealed class Impl : IFileSystem
    {
        public string AppDataDirectory =>
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Seltabex.Display")).FullName;
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;
        static string PackagePath(string filename) => Path.Combine(AppContext.BaseDirectory, filename.Replace('\\', '/').TrimStart('/'));
        public Task<Stream> OpenAppPackageFileAsync(string filename)
        {
            var path = PackagePath(filename);
            if (!File.Exists(path)) throw new FileNotFoundException($"App package file not found: {filename}", path);
            return Task.FromResult<Stream>(File.OpenRead(path));
        }
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
    }
    public static IFileSystem Current { get; } = new Impl();
    public static string CacheDirectory => Current.CacheDirectory;
    public static string AppDataDirectory => Current.AppDataDirectory;
    public static Task<Stream> OpenAppPackageFileAsync(string filename) => Current.OpenAppPackageFileAsync(filename);
    public static Task<bool> AppPackageFileExistsAsync(string filename) => Current.AppPackageFileExistsAsync(filename);
}

public partial class FileBase
{
    public FileBase(string fullPath) : this(fullPath, null) { }
    public FileBase(string fullPath, string? contentType)
    {
        FullPath = fullPath;
        FileName = Path.GetFileName(fullPath);
        ContentType = contentType ?? (Path.GetExtension(fullPath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".txt" => "text/plain",
            ".json" => "application/json", ".gpx" => "application/gpx+xml", ".pdf" => "application/pdf", _ => "application/octet-stream",
        });
    }
    public FileBase(FileBase file) : this(file.FullPath, file.ContentType) => FileName = file.FileName;
    public string FullPath { get; }
    public string ContentType { get; set; }
    public string FileName { get; set; }
    public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
}

public partial class ReadOnlyFile : FileBase
{
    public ReadOnlyFile(string fullPath) : base(fullPath) { }
    public ReadOnlyFile(string fullPath, string contentType) : base(fullPath, contentType) { }
    public ReadOnlyFile(FileBase file) : base(file) { }
}

public partial class FileResult : FileBase
{
    public FileResult(string fullPath) : base(fullPath) { }
    public FileResult(string fullPath, string contentType) : base(fullPath, contentType) { }
    public FileResult(FileBase file) : base(file) { }
}
