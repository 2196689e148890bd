/*
 * Headless tests of the playlist. They cover row contents, double-click to play, previous and next
 * with and without repeat, closing by the backdrop, and moving on when a file ends.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using static WePlayer.Tests.TestApp;

namespace WePlayer.Tests;

public class PlaylistTests
{
    private static async Task<MainWindow> OpenThreeAsync()
    {
        // All three files go in one fresh folder, so every row shows the same folder.
        var folder = Directory.CreateTempSubdirectory("weplayer-").FullName;
        return await OpenAsync(Wav("a.wav", 20, folder), Wav("b.wav", 20, folder), Wav("c.wav", 20, folder));
    }

    /// <summary>
    /// Used only after the list has been shown and laid out.
    /// </summary>
    private static Control Row(MainWindow window, int index) => window.Find<ListBox>("QueueList").ContainerFromIndex(index)!;

    [AvaloniaFact]
    public async Task Rows_show_their_place_name_and_folder()
    {
        var window = await OpenThreeAsync();
        window.Key(Key.L);
        window.Overlay().UpdateLayout();
        Assert.Equal("3개", window.Text("QueueCount"));
        var folder = Path.GetDirectoryName(window.Find<ListBox>("QueueList").Items.Cast<Core.QueueItem>().First().Path);
        // The third row's text blocks are, in order, its 1-based number, its file name and its
        // folder.
        Assert.Equal(["3", "c.wav", folder], Row(window, 2).GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_double_click_plays_a_row_and_previous_and_next_move_through_the_queue()
    {
        var window = await OpenThreeAsync();
        window.Click("재생목록");
        window.Mouse(Row(window, 2), clicks: 2);
        await window.PlayingAsync("c.wav");
        window.Click("이전 영상");
        await window.PlayingAsync("b.wav");
        window.Click("다음 영상");
        await window.PlayingAsync("c.wav");
        // Next at the last item without repeat changes nothing, so after 300 ms the title still
        // names c.wav. With RepeatQueue checked, Next wraps to a.wav.
        window.Click("다음 영상");
        await Task.Delay(300);
        Assert.Equal("c.wav — We Player", window.Title);
        window.Find<CheckBox>("RepeatQueue").IsChecked = true;
        window.Click("다음 영상");
        await window.PlayingAsync("a.wav");
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_press_on_the_backdrop_closes_the_playlist_and_one_in_the_card_does_not()
    {
        var window = await OpenAsync();
        var layer = window.Find<Control>("PlaylistLayer");
        window.Click("재생목록");
        // The point (5, 5) lies on the backdrop, outside the card.
        window.Mouse(new Point(5, 5));
        Assert.False(layer.IsVisible);
        window.Key(Key.L);
        window.Mouse(window.Find<Control>("PlaylistCard"));
        Assert.True(layer.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_file_that_ends_moves_on_to_the_next()
    {
        var folder = Directory.CreateTempSubdirectory("weplayer-").FullName;
        // Both files last 4 seconds; next.wav starting shows that the end of short.wav moved the
        // queue on.
        var window = await OpenAsync(Wav("short.wav", 4, folder), Wav("next.wav", 4, folder));
        await window.PlayingAsync("next.wav");
        window.Close();
    }
}
