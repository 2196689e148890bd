/*
 * Helpers shared by every UI test. They configure the headless app, write silent WAV files, and
 * open a MainWindow and wait until it is ready. They drive it through the top level that holds
 * OverlayRoot, where the controls live. Every input goes to that overlay, and each helper runs
 * pending UI jobs so the next assertion sees the result. Parallel test runs are turned off,
 * because tests share the headless app and set process-wide environment variables.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WePlayer.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WePlayer.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Writes a mono 8 kHz 16-bit WAV of silence, lasting the given seconds.</summary>
    public static string Wav(string name, int seconds = 4, string? folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("weplayer-").FullName;
        var path = Path.Combine(folder, name);
        // 8000 samples per second at 2 bytes each is 16,000 bytes per second, so the default 4
        // seconds gives 64,000 data bytes.
        var data = 8000 * 2 * seconds;
        using var writer = new BinaryWriter(File.Create(path));
        // The standard 44-byte RIFF header: RIFF size 36 plus the data, fmt chunk length 16, PCM
        // format 1, one channel, 8000 Hz, 16,000 bytes per second, block align 2 and 16 bits per
        // sample.
        writer.Write("RIFF"u8); writer.Write(36 + data); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(data);
        // Zero bytes are silence in 16-bit PCM.
        writer.Write(new byte[data]);
        return path;
    }

    public static async Task<MainWindow> OpenAsync(params string[] args)
    {
        var window = new MainWindow(args);
        window.Show();
        // VideoView sizes its overlay window when its own size changes; headless lays it out before the overlay exists.
        window.Width--;
        // Shrinking the width by one pixel forces a resize after the overlay exists. The wait ends
        // when the overlay width equals the window width minus 2.
        await UntilAsync(() => window.Overlay().Bounds.Width == window.Bounds.Width - 2);
        // When files are given, this also waits until the title names the first file and the clock
        // has moved.
        if (args.Length > 0) await UntilAsync(() => window.Title == Path.GetFileName(args[0]) + " — We Player" && Elapsed(window) > 0);
        return window;
    }

    public static Task PlayingAsync(this MainWindow window, string name) =>
        UntilAsync(() => window.Title == name + " — We Player" && window.Text("StatusText") == "재생 중");

    /// <summary>
    /// Polls every 50 ms, running pending UI jobs between checks, and throws TimeoutException after
    /// the given seconds (10 by default).
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    public static T Find<T>(this MainWindow window, string name) where T : Control => window.FindControl<T>(name)!;

    public static string Text(this MainWindow window, string name) => window.Find<TextBlock>(name).Text ?? "";

    /// <summary>Seconds shown as elapsed by TimeText ("mm:ss / mm:ss").</summary>
    public static int Elapsed(MainWindow window) => (int)TimeSpan.ParseExact(window.Text("TimeText").Split(" / ")[0], @"mm\:ss", null).TotalSeconds;

    public static TopLevel Overlay(this MainWindow window) => TopLevel.GetTopLevel(window.Find<Grid>("OverlayRoot"))!;

    /// <summary>
    /// Both the press and the release go to the overlay, where the keyboard handlers run.
    /// </summary>
    public static void Key(this MainWindow window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.Overlay().KeyPress(key, modifiers);
        window.Overlay().KeyRelease(key, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks the overlay's button named by its automation name or its text.</summary>
    public static void Click(this MainWindow window, string label)
    {
        // First throws when no button in the overlay matches.
        var button = window.Find<Grid>("OverlayRoot").GetLogicalDescendants().OfType<Button>()
            .First(x => AutomationProperties.GetName(x) == label || x.Content as string == label);
        // Raises Click directly, without pointer input, so the button does not need to be laid out
        // or rendered.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Lays out and renders the overlay, so that pointer input finds its controls.</summary>
    public static void Settle(this MainWindow window)
    {
        window.Overlay().UpdateLayout();
        // The forced render tick lets hit testing see the current visuals.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
    }

    /// <summary>Presses and releases the mouse over the middle of a control of the overlay, once or twice.</summary>
    public static void Mouse(this MainWindow window, Control target, int clicks = 1)
    {
        window.Settle();
        // The centre of the target is translated into overlay coordinates.
        window.Mouse(target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window.Overlay())!.Value, clicks);
    }

    public static void Mouse(this MainWindow window, Point point, int clicks = 1)
    {
        window.Settle();
        // Each click is a press and release at one point; two clicks in a row form a double click.
        for (var i = 0; i < clicks; i++)
        {
            window.Overlay().MouseDown(point, MouseButton.Left);
            window.Overlay().MouseUp(point, MouseButton.Left);
        }
        Dispatcher.UIThread.RunJobs();
    }

    public static void Drop(this MainWindow window, params string[] paths)
    {
        var data = new DataObject();
        data.Set(DataFormats.Files, paths.Select(LocalFile.Of).ToArray());
        // DragEnter and then Drop at (200, 200), both sent to the overlay.
        foreach (var type in (RawDragEventType[])[RawDragEventType.DragEnter, RawDragEventType.Drop])
            window.Overlay().DragDrop(new Point(200, 200), type, data, DragDropEffects.Copy);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A dropped file as the system hands it over: only its path is read.</summary>
    public class LocalFile : DispatchProxy
    {
        private string _path = "";

        public static IStorageFile Of(string path)
        {
            // Create builds the proxy, and the cast back to LocalFile reaches the proxy instance
            // to store the path.
            var file = Create<IStorageFile, LocalFile>();
            ((LocalFile)(object)file)._path = path;
            return file;
        }

        /// <summary>
        /// Only the Path getter answers, with a URI built from the stored path; every other call
        /// returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name == "get_Path" ? new Uri(_path) : null;
    }
}
