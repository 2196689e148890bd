/*
 * Classifies files as media or subtitles by extension, formats and clamps playback times, and
 * keeps an ordered, duplicate-free play queue with a current position. PlaybackQueue.Add keeps
 * only paths that MediaFiles.IsMedia accepts, and Next and Previous move the position only through
 * Select, which ignores indexes out of range.
 */
namespace WePlayer.Core;

public static class MediaFiles
{
    public static readonly string[] MediaExtensions =
    [".mp4", ".mov", ".mkv", ".m4v", ".avi", ".webm", ".ts", ".m2ts", ".wmv", ".mp3", ".flac", ".wav", ".m4a"];

    public static readonly string[] SubtitleExtensions =
    [".srt", ".ass", ".ssa", ".smi", ".vtt", ".sub", ".idx"];

    public static bool IsMedia(string path) => MediaExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    public static bool IsSubtitle(string path) => SubtitleExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static string FormatTime(long milliseconds)
    {
        // Negative input counts as zero. 3,725,000 ms gives 1:02:05 and 65,000 ms gives 01:05, so
        // the hours field appears only from one hour up.
        var value = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        return value.TotalHours >= 1
            ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes:00}:{value.Seconds:00}";
    }

    /// <summary>
    /// The result stays within 0..length, and a negative length narrows the range to 0.
    /// </summary>
    public static long ClampSeek(long current, long delta, long length) => Math.Clamp(current + delta, 0, Math.Max(0, length));
    /// <summary>
    /// The delay is capped at ±60 s before scaling, so 1.5 s gives 1,500,000.
    /// </summary>
    public static long SubtitleDelayMicroseconds(double seconds) => checked((long)Math.Round(Math.Clamp(seconds, -60, 60) * 1_000_000d));
    public static string DisplayPath(string path) => Path.GetFileName(path);
}

public sealed record QueueItem(string Path)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public int Number { get; init; }
}

public sealed record SubtitleChoice(int Id, string Label)
{
    public override string ToString() => Label;
}

public sealed class PlaybackQueue
{
    private readonly System.Collections.ObjectModel.ObservableCollection<QueueItem> _items = [];
    public System.Collections.ObjectModel.ReadOnlyObservableCollection<QueueItem> Items { get; }
    public int CurrentIndex { get; private set; } = -1;
    public QueueItem? Current => CurrentIndex is >= 0 && CurrentIndex < _items.Count ? _items[CurrentIndex] : null;
    public bool Repeat { get; set; }

    public PlaybackQueue() => Items = new(_items);

    public int Add(IEnumerable<string> paths)
    {
        var added = 0;
        // Duplicates are matched on the full path, ignoring case only on Windows. A repeat within
        // the same batch is also skipped, because each path is checked against the items already
        // added.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        foreach (var path in paths.Where(MediaFiles.IsMedia))
        {
            var full = Path.GetFullPath(path);
            if (_items.Any(x => comparer.Equals(x.Path, full))) continue;
            // Number is the 1-based position at the moment the item is added.
            _items.Add(new(full) { Number = _items.Count + 1 });
            added++;
        }
        return added;
    }

    /// <summary>
    /// The tuple sets the index before Current is read. An index out of range returns null and
    /// leaves CurrentIndex unchanged.
    /// </summary>
    public QueueItem? Select(int index) => index >= 0 && index < _items.Count ? (CurrentIndex = index, Current).Current : null;

    public QueueItem? Next()
    {
        var next = CurrentIndex + 1;
        // Past the end, Repeat wraps to the first item. Without it, -1 makes Select return null,
        // and the position stays on the last item.
        if (next >= _items.Count) next = Repeat ? 0 : -1;
        return Select(next);
    }

    /// <summary>
    /// From the first item, or before any selection, this returns null without moving.
    /// </summary>
    public QueueItem? Previous() => Select(CurrentIndex - 1);
}
