/*
 * Headless tests of subtitles. A dropped .srt beside the media becomes a track that can be
 * switched off, and the sync delay steps by half seconds up to sixty. Asking for a subtitle before
 * any video is refused.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using WePlayer.Core;
using static WePlayer.Tests.TestApp;

namespace WePlayer.Tests;

public class SubtitleTests
{
    [AvaloniaFact]
    public async Task A_dropped_subtitle_file_joins_the_track_list_and_can_be_turned_off()
    {
        var media = Wav("first.wav", 10);
        var window = await OpenAsync(media);
        var subtitle = Path.ChangeExtension(media, ".srt");
        // One cue covering the first nine seconds of the ten-second file.
        File.WriteAllText(subtitle, "1\n00:00:00,000 --> 00:00:09,000\n안녕하세요\n");
        window.Drop(subtitle);
        Assert.Equal("자막 불러옴 · first.srt", window.Text("StatusText"));
        var box = window.Find<ComboBox>("SubtitleBox");
        // Two entries: the off choice with Id -1 and the loaded track, which ends up selected.
        await UntilAsync(() => box.ItemCount == 2 && box.SelectedItem is SubtitleChoice { Id: not -1 });

        // Index 0 is the off choice; afterwards both entries remain and no track error is shown.
        box.SelectedIndex = 0;
        await Task.Delay(600);
        Assert.Equal(new SubtitleChoice(-1, "자막 끄기"), box.SelectedItem);
        Assert.Equal(2, box.ItemCount);
        Assert.NotEqual("자막 트랙을 선택하지 못했습니다.", window.Text("StatusText"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Sync_steps_half_seconds_within_a_minute_and_resets()
    {
        var window = await OpenAsync(Wav("first.wav", 10));
        window.Key(Key.S);
        Assert.True(window.Find<Control>("SettingsPanel").IsVisible);
        for (var i = 0; i < 3; i++) window.Click("+0.5");
        Assert.Equal("1.5초", window.Text("SubtitleDelayText"));
        window.Click("−0.5");
        Assert.Equal("1.0초", window.Text("SubtitleDelayText"));
        // 130 more half-second steps from 1.0 would reach 66 s, but the shown delay stops at 60.0.
        for (var i = 0; i < 130; i++) window.Click("+0.5");
        Assert.Equal("60.0초", window.Text("SubtitleDelayText"));
        window.Click("초기화");
        Assert.Equal("0.0초", window.Text("SubtitleDelayText"));
        window.Click("자막 · 설정");
        Assert.False(window.Find<Control>("SettingsPanel").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_subtitle_file_before_any_video_asks_for_a_video_first()
    {
        var window = await OpenAsync();
        window.Click("외부 자막 열기");
        Assert.Equal("먼저 영상을 열어주세요.", window.Text("StatusText"));
        window.Close();
    }
}
