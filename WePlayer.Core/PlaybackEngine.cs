/*
 * Wraps one LibVLC instance and the MediaPlayer that the window shows. The constructor locates the
 * native library and must run before any other member. OpenAsync parses and starts a file and
 * records CurrentPath, which AddSubtitle needs before it attaches anything. SetSpeed keeps the
 * rate so that ApplyPlaybackPreferences can apply it again to the next file. Dispose stops and
 * releases the player before the LibVLC instance it was made from.
 */
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace WePlayer.Core;

/// <summary>The UI-free playback core: one LibVLC instance and the MediaPlayer that the window shows.</summary>
public sealed class PlaybackEngine : IDisposable
{
    private readonly LibVLC _libVlc;
    private float _speed = 1;

    // Debian's libvlc5 ships libvlc.so.5 only, while LibVLCSharp imports "libvlc".
    static PlaybackEngine()
    {
        // On Linux the resolver redirects only the "libvlc" import to libvlc.so.5; returning
        // IntPtr.Zero for any other name leaves that name to the default lookup.
        if (OperatingSystem.IsLinux())
            NativeLibrary.SetDllImportResolver(typeof(LibVLC).Assembly,
                (name, _, _) => name == "libvlc" ? NativeLibrary.Load("libvlc.so.5") : IntPtr.Zero);
    }

    public PlaybackEngine(bool enableAudioOutput)
    {
        var folder = Environment.GetEnvironmentVariable("WEPLAYER_LIBVLC_PATH");
        // The environment variable takes priority. On Windows an unset variable falls back to the
        // VLC folder under Program Files; elsewhere null is passed to Initialize.
        if (string.IsNullOrWhiteSpace(folder) && OperatingSystem.IsWindows())
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VideoLAN", "VLC");
        LibVLCSharp.Shared.Core.Initialize(string.IsNullOrWhiteSpace(folder) ? null : folder);
        // With enableAudioOutput false, "--no-audio" creates LibVLC without audio output.
        _libVlc = enableAudioOutput ? new LibVLC() : new LibVLC("--no-audio");
        Player = new MediaPlayer(_libVlc);
    }

    public MediaPlayer Player { get; }
    public string? CurrentPath { get; private set; }

    public async Task OpenAsync(string path)
    {
        using var media = new Media(_libVlc, path, FromType.FromPath);
        // Either a Failed parse status or a false return from Play (run on a pool thread) throws,
        // and CurrentPath then stays unchanged.
        if (await media.Parse(MediaParseOptions.ParseLocal) == MediaParsedStatus.Failed ||
            !await Task.Run(() => Player.Play(media)))
            throw new InvalidOperationException("파일을 재생하지 못했습니다: " + path);
        CurrentPath = path;
    }

    public bool SetSpeed(float speed)
    {
        _speed = speed;
        // SetRate returns 0 on success. The speed is stored even when SetRate fails, so
        // ApplyPlaybackPreferences tries it again later.
        return Player.SetRate(speed) == 0;
    }

    public void ApplyPlaybackPreferences() => Player.SetRate(_speed);

    /// <summary>
    /// Returns false when no file has been opened. Otherwise the path is made absolute and turned
    /// into a file URI, and true selects the new track.
    /// </summary>
    public bool AddSubtitle(string path) =>
        CurrentPath is not null && Player.AddSlave(MediaSlaveType.Subtitle, new Uri(Path.GetFullPath(path)).AbsoluteUri, true);

    public void Dispose()
    {
        Player.Stop();
        Player.Dispose();
        _libVlc.Dispose();
    }
}
