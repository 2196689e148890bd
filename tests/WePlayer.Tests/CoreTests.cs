/*
 * Unit tests of the UI-free core. They cover extension checks in MediaFiles, how PlaybackQueue
 * adds, numbers and steps through items, time formatting, seek clamping and the subtitle delay
 * limit.
 */
using WePlayer.Core;

namespace WePlayer.Tests;

public class CoreTests
{
    [Fact]
    public void Media_and_subtitle_files_are_told_by_extension_in_any_case()
    {
        Assert.True(MediaFiles.IsMedia("a/Movie.MKV"));
        Assert.False(MediaFiles.IsMedia("notes.txt"));
        Assert.False(MediaFiles.IsMedia("movie.srt"));
        Assert.True(MediaFiles.IsSubtitle("movie.SMI"));
        Assert.False(MediaFiles.IsSubtitle("movie.mp4"));
    }

    [Fact]
    public void Queue_adds_media_once_by_full_path_and_numbers_the_rows()
    {
        var queue = new PlaybackQueue();
        // Of the four paths, the text file is refused and the repeated a.mp4 is skipped, so 2 are
        // added. The later Add with c.wav's full path adds none, so entries are compared by full
        // path.
        Assert.Equal(2, queue.Add(["a.mp4", "b.txt", "c.wav", "a.mp4"]));
        Assert.Equal(0, queue.Add([Path.GetFullPath("c.wav")]));
        Assert.Equal([Path.GetFullPath("a.mp4"), Path.GetFullPath("c.wav")], queue.Items.Select(x => x.Path));
        Assert.Equal([1, 2], queue.Items.Select(x => x.Number));
        // Adding items does not make any of them current.
        Assert.Null(queue.Current);
    }

    [Fact]
    public void Next_and_previous_stop_at_the_ends_unless_repeat_wraps_to_the_first()
    {
        var queue = new PlaybackQueue();
        queue.Add(["1.mp4", "2.mp4", "3.mp4"]);
        // On a queue with nothing selected, Next picks the first item. Previous at the first item
        // returns null and leaves the index at 0.
        Assert.Equal("1.mp4", queue.Next()?.Name);
        Assert.Null(queue.Previous());
        Assert.Equal(0, queue.CurrentIndex);
        Assert.Equal("3.mp4", queue.Select(2)?.Name);
        // Without Repeat, Next at the end returns null and keeps the last item current; Select
        // past the end returns null.
        Assert.Null(queue.Next());
        Assert.Equal("3.mp4", queue.Current?.Name);
        Assert.Null(queue.Select(3));
        queue.Repeat = true;
        // With Repeat on, Next from the last item wraps to the first, while Previous from index 2
        // still steps back to 2.mp4.
        Assert.Equal("1.mp4", queue.Next()?.Name);
        Assert.Equal("3.mp4", queue.Select(2)?.Name);
        Assert.Equal("2.mp4", queue.Previous()?.Name);
    }

    [Fact]
    public void Times_show_hours_only_past_an_hour_and_never_go_below_zero()
    {
        Assert.Equal("00:00", MediaFiles.FormatTime(-5));
        // 3,599,999 ms is just under an hour, so only minutes and seconds are shown; 3,605,000 ms
        // is 1 h 0 min 5 s.
        Assert.Equal("59:59", MediaFiles.FormatTime(3_599_999));
        Assert.Equal("1:00:05", MediaFiles.FormatTime(3_605_000));
    }

    [Fact]
    public void Seeks_stay_inside_the_file()
    {
        // The cases read as position, step and length. 5,000 + 10,000 gives 15,000; 5,000 − 10,000
        // clamps to 0; 15,000 + 10,000 clamps to the 20,000 length; a length of −1 gives 0.
        Assert.Equal(15_000, MediaFiles.ClampSeek(5_000, 10_000, 20_000));
        Assert.Equal(0, MediaFiles.ClampSeek(5_000, -10_000, 20_000));
        Assert.Equal(20_000, MediaFiles.ClampSeek(15_000, 10_000, 20_000));
        Assert.Equal(0, MediaFiles.ClampSeek(5_000, 10_000, -1));
    }

    [Fact]
    public void Subtitle_delay_is_kept_within_sixty_seconds()
    {
        // Seconds become microseconds (1.5 s gives 1,500,000), clamped to ±60 s, so 75 gives
        // 60,000,000.
        Assert.Equal(1_500_000, MediaFiles.SubtitleDelayMicroseconds(1.5));
        Assert.Equal(60_000_000, MediaFiles.SubtitleDelayMicroseconds(75));
        Assert.Equal(-60_000_000, MediaFiles.SubtitleDelayMicroseconds(-60.5));
    }
}
