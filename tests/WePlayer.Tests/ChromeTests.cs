/*
 * Headless UI tests of the window chrome. They cover the maximize, minimize and full-screen
 * controls, video-only mode, controls that fade during playback, moving and resizing from the
 * overlay, and panels fitting the smallest window. Each test opens a window through
 * TestApp.OpenAsync, drives it through the overlay, checks the window state or opacity, and closes
 * the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using static WePlayer.Tests.TestApp;

namespace WePlayer.Tests;

public class ChromeTests
{
    [AvaloniaFact]
    public async Task The_maximize_button_and_a_double_click_on_the_title_switch_the_window_size()
    {
        var window = await OpenAsync();
        window.Click("창 크기 전환");
        Assert.Equal(WindowState.Maximized, window.WindowState);
        // From maximized, a double click on the title restores the normal size.
        window.Mouse(window.Find<Control>("MediaTitle"), clicks: 2);
        Assert.Equal(WindowState.Normal, window.WindowState);
        window.Click("최소화");
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.Close();
    }

    [AvaloniaFact]
    public async Task F_the_button_and_a_double_click_on_the_video_go_full_screen_and_back()
    {
        var window = await OpenAsync(Wav("first.wav", 10));
        window.Click("창 크기 전환");
        window.Key(Key.F);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        // Escape leaves full screen for the maximized state the window had before, not the normal
        // size.
        window.Key(Key.Escape);
        Assert.Equal(WindowState.Maximized, window.WindowState);
        window.Click("전체화면");
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        // A double click on the video area at (150, 300) leaves full screen the same way Escape
        // does.
        window.Mouse(new Point(150, 300), clicks: 2);
        Assert.Equal(WindowState.Maximized, window.WindowState);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Video_only_hides_the_controls_until_v_or_escape()
    {
        var window = await OpenAsync(Wav("first.wav", 10));
        var header = window.Find<Control>("Header");
        // V turns on video-only mode. In this mode the header still fades out even after the
        // pointer moves.
        window.Key(Key.V);
        window.Overlay().MouseMove(new(300, 300));
        await UntilAsync(() => header.Opacity == 0);
        window.Key(Key.Escape);
        await UntilAsync(() => header.Opacity == 1);
        // The button turns on the same mode, and V also turns it off.
        window.Click("영상만 보기");
        await UntilAsync(() => window.Find<Control>("Transport").Opacity == 0);
        window.Key(Key.V);
        await UntilAsync(() => window.Find<Control>("Transport").Opacity == 1);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Controls_fade_while_playing_return_on_movement_and_stay_while_paused()
    {
        var window = await OpenAsync(Wav("first.wav", 15));
        var header = window.Find<Control>("Header");
        // While the fifteen-second file plays, the header fades to 0 and stops taking pointer
        // hits.
        await UntilAsync(() => header.Opacity == 0);
        Assert.False(header.IsHitTestVisible);
        window.Overlay().MouseMove(new(300, 300));
        await UntilAsync(() => header.Opacity == 1);
        // Space pauses playback. Four seconds later the header is still fully opaque, because
        // controls stay visible while paused.
        window.Key(Key.Space);
        await Task.Delay(4000);
        Assert.Equal(1, header.Opacity);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_header_moves_the_window_and_the_corner_resizes_it_down_to_its_minimum()
    {
        var window = await OpenAsync();
        var overlay = window.Overlay();
        var start = window.Position;
        // Rendering the overlay first lets the press at (200, 30) hit the header.
        window.Settle();
        overlay.MouseDown(new(200, 30), MouseButton.Left);
        overlay.MouseMove(new(260, 70), RawInputModifiers.LeftMouseButton);
        overlay.MouseUp(new(260, 70), MouseButton.Left);
        // A drag of (60, 40) moves the window by the same pixel offset.
        Assert.Equal(start + new PixelPoint(60, 40), window.Position);

        var size = window.Bounds.Size;
        // Eight pixels in from the bottom-right corner falls on the resize corner.
        var corner = new Point(size.Width - 8, size.Height - 8);
        overlay.MouseDown(corner, MouseButton.Left);
        overlay.MouseMove(corner + new Point(100, 50), RawInputModifiers.LeftMouseButton);
        Assert.Equal(new Size(size.Width + 100, size.Height + 50), new Size(window.Width, window.Height));
        // Dragging 1000 pixels up and left asks for a size far below the limit, so the window
        // stops at its 660 x 420 minimum.
        overlay.MouseMove(corner - new Point(1000, 1000), RawInputModifiers.LeftMouseButton);
        overlay.MouseUp(corner - new Point(1000, 1000), MouseButton.Left);
        Assert.Equal(new Size(660, 420), new Size(window.Width, window.Height));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_playlist_card_and_the_settings_panel_fit_the_smallest_window()
    {
        var window = await OpenAsync();
        // 660 x 420 is the minimum size the resize test reaches.
        window.Width = 660;
        window.Height = 420;
        // L opens the playlist and S opens the settings panel.
        window.Key(Key.L);
        window.Key(Key.S);
        var overlay = window.Overlay();
        overlay.UpdateLayout();
        var frame = new Rect(window.Bounds.Size);
        foreach (var name in (string[])["PlaylistCard", "SettingsPanel"])
        {
            var control = window.Find<Control>(name);
            // Each control's rectangle, translated to overlay coordinates, must lie wholly inside
            // the window frame; the name labels any failure.
            Assert.True(frame.Contains(new Rect(control.TranslatePoint(default, overlay)!.Value, control.Bounds.Size)), name);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task About_shows_the_name_and_version()
    {
        var window = await OpenAsync();
        window.Click("앱 정보");
        // The about box must be the single owned window with this title.
        var about = Assert.Single(window.OwnedWindows, x => x.Title == "앱 정보");
        Assert.Contains(((StackPanel)about.Content!).Children.OfType<TextBlock>(), x => x.Text!.StartsWith("We Player 1.0.0"));
        window.Close();
    }
}
