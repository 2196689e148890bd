/*
 * Headless tests of playback controls on generated WAV files of silence. They cover pause and
 * resume, ten-second steps, the seek bar, mute, and a speed that carries over to the next file.
 * Elapsed reads the time shown on screen, so each check waits with UntilAsync for the display to
 * catch up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using static WePlayer.Tests.TestApp;

namespace WePlayer.Tests;

public class PlaybackTests
{
    [AvaloniaFact]
    public async Task Play_button_and_space_pause_and_resume()
    {
        var window = await OpenAsync(Wav("first.wav", 10));
        // Once the play icon shows, playback is paused, and the shown time must not move for 1.2
        // s.
        window.Click("재생");
        await UntilAsync(() => window.Find<Control>("PlayIcon").IsVisible);
        var paused = Elapsed(window);
        await Task.Delay(1200);
        Assert.Equal(paused, Elapsed(window));
        window.Key(Key.Space);
        // Space resumes: the pause icon returns and the clock passes the paused value.
        await UntilAsync(() => window.Find<Control>("PauseIcon").IsVisible && Elapsed(window) > paused);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Ten_second_steps_by_key_and_button_stay_inside_the_file()
    {
        var window = await OpenAsync(Wav("long.wav", 25));
        // Pausing first keeps the clock still, so each step can be checked for an exact value.
        window.Key(Key.Space);
        await UntilAsync(() => window.Find<Control>("PlayIcon").IsVisible);
        var start = Elapsed(window);
        window.Key(Key.Right);
        await UntilAsync(() => Elapsed(window) == start + 10);
        window.Click("10초 앞으로");
        await UntilAsync(() => Elapsed(window) == start + 20);
        window.Click("10초 앞으로");
        // From start + 20, another step would pass the 25-second length, so the position clamps to
        // 25.
        await UntilAsync(() => Elapsed(window) == 25);
        window.Key(Key.Left);
        // 25 − 10 = 15. The two backward steps go from 15 to 5 and then clamp at 0.
        await UntilAsync(() => Elapsed(window) == 15);
        window.Click("10초 뒤로");
        window.Click("10초 뒤로");
        await UntilAsync(() => Elapsed(window) == 0);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_seek_bar_jumps_on_release_and_on_a_change_made_without_holding_it()
    {
        var window = await OpenAsync(Wav("long.wav", 40));
        window.Key(Key.Space);
        var slider = window.Find<Slider>("SeekSlider");
        // Setting the value with no press held seeks at once; on this 40-second file, 500 lands at
        // 20 s.
        slider.Value = 500;
        await UntilAsync(() => Elapsed(window) == 20);

        var overlay = window.Overlay();
        var origin = slider.TranslatePoint(default, overlay)!.Value;
        var middle = origin + new Point(slider.Bounds.Width / 2, slider.Bounds.Height / 2);
        overlay.MouseDown(middle, MouseButton.Left);
        // While the press is held, dragging a quarter width right from the middle only updates the
        // time text to 00:30. The seek happens on release and is checked after 600 ms.
        overlay.MouseMove(middle + new Point(slider.Bounds.Width / 4, 0), RawInputModifiers.LeftMouseButton);
        Assert.StartsWith("00:30", window.Text("TimeText"));
        overlay.MouseUp(middle + new Point(slider.Bounds.Width / 4, 0), MouseButton.Left);
        await Task.Delay(600);
        Assert.Equal(30, Elapsed(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task M_and_the_mute_button_toggle_the_mute()
    {
        var window = await OpenAsync(Wav("first.wav"));
        var slash = window.Find<Control>("MuteSlash");
        window.Key(Key.M);
        await UntilAsync(() => slash.IsVisible);
        window.Click("음소거");
        await UntilAsync(() => !slash.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_chosen_speed_applies_at_once_and_to_the_next_file()
    {
        var folder = Path.GetDirectoryName(Wav("one.wav", 12))!;
        var window = await OpenAsync(Path.Combine(folder, "one.wav"), Wav("two.wav", 12, folder));
        // Index 5 selects a speed fast enough to pass RunsTwiceAsFastAsync.
        window.Find<ComboBox>("SpeedBox").SelectedIndex = 5;
        Assert.True(await RunsTwiceAsFastAsync(window));
        window.Click("다음 영상");
        // The 0–4 s range shows the second file started from the beginning before its rate is
        // measured.
        await UntilAsync(() => window.Title == "two.wav — We Player" && Elapsed(window) is > 0 and < 4);
        Assert.True(await RunsTwiceAsFastAsync(window));
        window.Close();
    }

    private static async Task<bool> RunsTwiceAsFastAsync(MainWindow window)
    {
        var start = Elapsed(window);
        await Task.Delay(3000);
        // At least 5 shown seconds in 3 real seconds counts as twice as fast; the margin allows
        // for Elapsed truncating to whole seconds.
        return Elapsed(window) - start >= 5;
    }
}
