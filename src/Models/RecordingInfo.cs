/*
 * Carries Core's recording state to the display: live status while recording, finished recordings
 * stored locally with their upload state, and the reply to a start request. LocalRecording turns
 * its raw fields into localized display lines through Strings.
 */
using System;

namespace Seltabex.Display.Models;

/// <summary>Live status while Core is recording, or just finished.</summary>
public sealed class RecordingStatus
{
    public bool IsRecording { get; init; }
    public int? DurationSeconds { get; init; }
    public System.DateTime? StartedUtc { get; init; }
    public int? SecondsRemaining { get; init; }
    public string? LastError { get; init; }
}

public sealed class LocalRecording
{
    public string Id { get; init; } = "";
    public System.DateTime StartedUtc { get; init; }
    public System.DateTime EndedUtc { get; init; }
    public int DurationSeconds { get; init; }
    public int LineCount { get; init; }
    public long SizeBytes { get; init; }
    public System.DateTime? UploadedUtc { get; init; }
    public string? UploadError { get; init; }

    public string StartedText => StartedUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm");

    /// <summary>
    /// Minutes use integer division, so 119 seconds shows as 1; size is in MiB, so 1572864 bytes
    /// gives "1.5".
    /// </summary>
    public string DetailText => Seltabex.Display.Core.Strings.Format(
        "Recording_Detail", LineCount.ToString("N0"), DurationSeconds / 60, (SizeBytes / 1024.0 / 1024.0).ToString("0.0"));

    /// <summary>
    /// An upload time wins over any error; the error line shows only when nothing was uploaded and
    /// the error is non-empty.
    /// </summary>
    public string UploadStateText => UploadedUtc switch
    {
        { } at => Seltabex.Display.Core.Strings.Format("Recording_SentToSupport", at.ToLocalTime().ToString("dd-MM HH:mm")),
        _ when UploadError is { Length: > 0 } error => Seltabex.Display.Core.Strings.Format("Recording_StoredRetryFailed", error),
        _ => Seltabex.Display.Core.Strings.Get("Recording_StoredWaitingForInternet")
    };
}

public sealed class StartRecordingResult
{
    public bool Started { get; init; }
    public string? Message { get; init; }
}
