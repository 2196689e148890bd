/*
 * Headless tests of start-up and file intake. A file given at start is queued and played, and an
 * engine that cannot load reports it and queues nothing. Dropped media is queued while other files
 * are refused, and closing hides the overlay and stops the time display.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using static WePlayer.Tests.TestApp;

namespace WePlayer.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Started_with_a_file_queues_it_shows_its_name_and_plays_it()
    {
        var window = await OpenAsync(Wav("first.wav"));
        Assert.Equal("first.wav", window.Text("MediaTitle"));
        Assert.Equal("1개", window.Text("QueueCount"));
        var before = Elapsed(window);
        await UntilAsync(() => Elapsed(window) > before);
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_engine_that_cannot_load_says_so_in_the_engine_dialog()
    {
        // An empty folder as the LibVLC path makes the engine fail to load. The finally clears the
        // variable so later tests get the normal engine.
        Environment.SetEnvironmentVariable("WEPLAYER_LIBVLC_PATH", Directory.CreateTempSubdirectory().FullName);
        try
        {
            // The window is built directly because OpenAsync would wait for playback that never
            // starts.
            var window = new MainWindow([Wav("first.wav")]);
            window.Show();
            await UntilAsync(() => window.OwnedWindows.Any(x => x.Title == "재생 엔진 설정"));
            Assert.Equal("재생 엔진을 불러오지 못했습니다.", window.Text("StatusText"));
            Assert.Equal("0개", window.Text("QueueCount"));
            window.Close();
        }
        finally { Environment.SetEnvironmentVariable("WEPLAYER_LIBVLC_PATH", null); }
    }

    [AvaloniaFact]
    public async Task Dropped_media_is_queued_and_the_first_plays_while_other_files_are_refused()
    {
        var window = await OpenAsync();
        var folder = Path.GetDirectoryName(Wav("one.wav"))!;
        // Two media files dropped together are both queued, and the first one plays.
        window.Drop(Path.Combine(folder, "one.wav"), Wav("two.wav", folder: folder));
        await UntilAsync(() => window.Title == "one.wav — We Player" && Elapsed(window) > 0);
        Assert.Equal("2개", window.Text("QueueCount"));

        var text = Path.Combine(folder, "notes.txt");
        File.WriteAllText(text, "not media");
        // A text file is refused with a status message, and the count stays at 2.
        window.Drop(text);
        Assert.Equal("MP4, MOV, MKV 등 지원하는 영상·음성 파일을 선택해주세요.", window.Text("StatusText"));
        Assert.Equal("2개", window.Text("QueueCount"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Closing_the_window_closes_its_overlay_and_stops_the_clock()
    {
        var window = await OpenAsync(Wav("first.wav"));
        var overlay = (Window)window.Overlay();
        window.Click("닫기");
        Assert.False(window.IsVisible);
        Assert.False(overlay.IsVisible);
        var shown = window.Text("TimeText");
        // After closing, the shown time must stay the same for 600 ms.
        await Task.Delay(600);
        Assert.Equal(shown, window.Text("TimeText"));
    }
}
