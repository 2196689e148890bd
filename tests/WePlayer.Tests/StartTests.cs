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
}
