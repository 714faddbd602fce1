// Stand-in: Plugin.Maui.Audio (the speaker) — headless replacement, not Plugin.Maui.Audio itself.
// A speaker is not rebuilt: Play prints what it would play and a non-looping sound ends shortly after.
namespace Plugin.Maui.Audio;

public interface IAudioManager
{
    IAudioPlayer CreatePlayer(Stream audioStream);
}

public interface IAudioPlayer : IDisposable
{
    bool IsPlaying { get; }
    bool Loop { get; set; }
    double Volume { get; set; }
    event EventHandler PlaybackEnded;
    void Play();
    void Stop();
}

public class AudioManager : IAudioManager
{
    public static IAudioManager Current { get; } = new AudioManager();
    public IAudioPlayer CreatePlayer(Stream audioStream) => new HeadlessAudioPlayer(audioStream);
}

internal sealed class HeadlessAudioPlayer(Stream stream) : IAudioPlayer
{
    /// <summary>How long a non-looping sound "plays" before PlaybackEnded.</summary>
    private static readonly TimeSpan Length = TimeSpan.FromMilliseconds(250);
    private readonly long _bytes = ByteCount(stream);
    private CancellationTokenSource? _playing;
    public bool IsPlaying => _playing != null;
    public bool Loop { get; set; }
    public double Volume { get; set; } = 1;
    public event EventHandler? PlaybackEnded;

    private static long ByteCount(Stream s)
    {
        if (s.CanSeek) return s.Length;
        var n = 0L;
        var buffer = new byte[8192];
        for (int read; (read = s.Read(buffer)) > 0;) n += read;
        return n;
    }

    /// <summary>
    /// Makes no sound, unlike Plugin.Maui.Audio: a non-looping sound ends after 250 ms whatever the
    /// stream's length, and Volume changes nothing.
    /// </summary>
    public void Play()
    {
        Stop();
        Console.WriteLine($"[audio] play ({_bytes} bytes{(Loop ? ", loop" : "")})");
        var playing = _playing = new CancellationTokenSource();
        if (Loop) return;
        Task.Delay(Length, playing.Token).ContinueWith(t =>
        {
            if (t.IsCanceled || Interlocked.CompareExchange(ref _playing, null, playing) != playing) return;
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }, TaskScheduler.Default);
    }

    public void Stop() => Interlocked.Exchange(ref _playing, null)?.Cancel();
    public void Dispose() => Stop();
}
