namespace Seltabex.Display.Services;

/// <summary>Package installation is not supported here; every call reports <see cref="Outcome.NotSupported"/>.</summary>
public static class AppPackageInstaller
{
    public enum Outcome { Started, NeedsPermission, DownloadFailed, SignatureMismatch, NotSupported }

    /// <summary>
    /// Returns an already completed task without using any argument, so Path is always null and
    /// nothing is downloaded.
    /// </summary>
    public static Task<(Outcome Outcome, string? Path)> DownloadAndInstallAsync(
        string downloadUrl, string version, long expectedBytes, IProgress<int> progress,
        System.Threading.CancellationToken ct = default) => Task.FromResult((Outcome.NotSupported, (string?)null));
}
