/*
 * Drives a media player window: the constructor wires the overlay, sliders, combo boxes, keyboard
 * and drag-and-drop handlers, while the playback engine is created only once the window has
 * opened. Files from the picker, a drop, the command line or an activation request all pass
 * through AddAndPlayAsync. It keeps existing media files, appends them to the queue, selects the
 * first and hands it to OpenItemAsync. The _opening and _closing flags keep two opens from
 * overlapping. Engine events are posted to the UI thread and ignored once closing begins, and
 * _engineReady lets activation requests wait until the engine exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WePlayer.Core;

namespace WePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Backs QueueList directly and is advanced by the end-of-media handler, so queue order decides
    /// what plays next.
    /// </summary>
    private readonly PlaybackQueue _queue = new();
    /// <summary>
    /// Calls UpdatePlayback four times a second, but only after Window_Opened has created the
    /// engine and started it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly string[] _arguments;
    /// <summary>
    /// Completes with true once the engine and its handlers are set up, or false if creation
    /// failed; OpenActivatedFilesAsync awaits it before touching the queue.
    /// </summary>
    private readonly TaskCompletionSource<bool> _engineReady = new();
    private PlaybackEngine? _engine;
    /// <summary>
    /// _opening covers the whole of OpenItemAsync; while _subtitleUpdating is set, SubtitleBox
    /// selection changes are not sent to the engine.
    /// </summary>
    private bool _updating, _seeking, _opening, _closing, _closed, _subtitleUpdating;
    /// <summary>
    /// Reset to empty whenever a file starts opening or a subtitle is added.
    /// </summary>
    private string _trackSignature = "";
    private WindowState _previousWindowState;
    private long _lastInteraction = Environment.TickCount64;
    private bool _videoOnly, _chromeVisible = true;
    private bool _ownerCloseRequested;
    private Point? _lastPointer;
    private PixelPoint? _lastScreenPointer;
    private bool _draggingWindow;
    private bool _resizingWindow;

    private PixelPoint _manipulationPointerStart, _manipulationWindowStart;
    private Size _manipulationSizeStart;
    public MainWindow() : this(Array.Empty<string>()) { }
    public MainWindow(string[] args)
    {
        InitializeComponent();
        _arguments = args;
        QueueList.ItemsSource = _queue.Items;
        // The box starts with one entry, id -1 meaning subtitles off, and selects it, so it has a
        // valid choice before any media loads.
        SubtitleBox.ItemsSource = new[] { new SubtitleChoice(-1, "자막 끄기") };
        SubtitleBox.SelectedIndex = 0;
        AddHandler(DragDrop.DropEvent, Files_Drop);
        AddHandler(DragDrop.DragOverEvent, Files_DragOver);
        // Tunnel routing lets the window see key presses before a focused control such as a slider
        // can handle them.
        AddHandler(InputElement.KeyDownEvent, Window_KeyDown, RoutingStrategies.Tunnel);
        // The overlay may live in its own top-level window, so it needs its own key and drop
        // handlers.
        OverlayRoot.AddHandler(InputElement.KeyDownEvent, Window_KeyDown, RoutingStrategies.Tunnel);
        OverlayRoot.AddHandler(DragDrop.DropEvent, Files_Drop);
        OverlayRoot.AddHandler(DragDrop.DragOverEvent, Files_DragOver);
        OverlayRoot.PointerReleased += EndWindowManipulation;
        // VideoView raises each unhandled press of its overlay again on itself, which doubles every double tap.
        OverlayRoot.PointerPressed += (_, e) => e.Handled = true;
        Header.PointerCaptureLost += (_, _) => _draggingWindow = false;
        ResizeHandle.PointerCaptureLost += (_, _) => _resizingWindow = false;
        // When the overlay is hosted in a separate window, closing that window is cancelled and
        // turned into a single close of this window; _ownerCloseRequested stops the request from
        // repeating.
        OverlayRoot.AttachedToVisualTree += (_, _) =>
        {
            if (TopLevel.GetTopLevel(OverlayRoot) is Window window && window != this)
            {
                window.Title = "We Player · 조작";
                window.AddHandler(InputElement.KeyDownEvent, Window_KeyDown, RoutingStrategies.Tunnel);
                window.Closing += (_, eventArgs) =>
                {
                    if (!_closing && !_ownerCloseRequested)
                    {
                        eventArgs.Cancel = true;
                        _ownerCloseRequested = true;
                        // Posting runs Close after the current Closing handler has returned
                        // instead of inside it.
                        Dispatcher.UIThread.Post(Close);
                    }
                };
            }
        };
        SizeChanged += (_, _) => UpdateOverlaySize();

        // The press is caught while tunnelling so _seeking is set before the slider acts. The
        // release uses handledEventsToo, so CommitSeek still runs after the slider has marked the
        // event handled.
        SeekSlider.AddHandler(PointerPressedEvent, (_, _) => _seeking = true, RoutingStrategies.Tunnel);
        SeekSlider.AddHandler(PointerReleasedEvent, (_, _) => CommitSeek(), RoutingStrategies.Bubble, handledEventsToo: true);
        // Covers capture lost without a release, committing only if a seek is still pending.
        SeekSlider.PointerCaptureLost += (_, _) => { if (_seeking) CommitSeek(); };
        SeekSlider.PropertyChanged += SeekSlider_Changed;
        VolumeSlider.PropertyChanged += (_, e) =>
        {
            // The slider can change before the engine exists, hence the null check.
            if (e.Property == RangeBase.ValueProperty && _engine is not null)
                _engine.Player.Volume = (int)VolumeSlider.Value;
        };
        SpeedBox.SelectionChanged += (_, _) =>
        {
            // The Tag is parsed with the invariant culture so a value like 1.5 reads the same in
            // any locale; an unparsable tag is ignored without a message.
            if (_engine is not null && SpeedBox.SelectedItem is ComboBoxItem item &&
                float.TryParse(item.Tag?.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                    out var speed) && !_engine.SetSpeed(speed))
                Status("이 파일에서는 선택한 배속을 적용하지 못했습니다.");
        };
        SubtitleBox.SelectionChanged += (_, _) =>
        {
            if (_subtitleUpdating || _engine is null) return;
            if (SubtitleBox.SelectedItem is SubtitleChoice choice &&
                !_engine.Player.SetSpu(choice.Id))
                Status("자막 트랙을 선택하지 못했습니다.");
        };
        _timer.Tick += (_, _) => UpdatePlayback();
        Opened += Window_Opened;
        Closing += Window_Closing;
    }

    /// <summary>
    /// An async void handler, so every failure in engine setup must be caught here.
    /// </summary>
    private async void Window_Opened(object? sender, EventArgs e)
    {
        UpdateOverlaySize();
        try
        {
            _engine = new PlaybackEngine(enableAudioOutput: false);
            VideoSurface.MediaPlayer = _engine.Player;
            // Handlers touch controls, so each one posts its work to the UI thread.
            _engine.Player.Playing += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_closed || _closing) return;
                _engine.ApplyPlaybackPreferences();
                Status("재생 중");
            });
            _engine.Player.EncounteredError += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_closed || _closing) return;
                Status("재생 오류 · 파일 또는 코덱을 확인해주세요.");
                Welcome.IsVisible = true; CenterControls.IsVisible = false; ShowChrome();
            });
            // Repeat is read from the checkbox at the moment playback ends; when Next returns
            // nothing, only a status is shown.
            _engine.Player.EndReached += (_, _) => Dispatcher.UIThread.Post(async () =>
            {
                if (_closed || _closing || _opening) return;
                _queue.Repeat = RepeatQueue.IsChecked == true;
                if (_queue.Next() is { } item) await OpenItemAsync(item);
                else Status("재생 완료");
            });
            _timer.Start();
            _engineReady.TrySetResult(true);
            // Only command-line arguments that name existing files are played.
            var files = _arguments.Where(File.Exists).ToArray();
            if (files.Length > 0) await AddAndPlayAsync(files);
        }
        catch (Exception ex)
        {
            // Completing with false makes waiting activation requests return without playing.
            _engineReady.TrySetResult(false);
            Status("재생 엔진을 불러오지 못했습니다.");
            await MessageAsync("재생 엔진 설정",
                ex.Message + "\n\nWindows: VLC 3.x (64비트)를 기본 경로에 설치한 뒤 다시 실행하세요.\n" +
                "사용자 지정 엔진: WEPLAYER_LIBVLC_PATH를 지정할 수 있습니다.\n\n" +
                "설치·사용 안내: https://player-guide.example/journal/we-player/");
        }
    }

    private void Status(string text)
    {
        StatusText.Text = text;
        // The messages posted when playback starts and when the queue finishes are hidden; every
        // other status stays visible.
        StatusText.IsVisible = text != "재생 중" && text != "재생 완료";
    }

    private async Task AddAndPlayAsync(IEnumerable<string> paths)
    {
        if (_opening || _closing)
        {
            Status("현재 영상을 여는 중입니다. 잠시 후 다시 선택해주세요.");
            return;
        }
        // For example, dropping a.mp4 and notes.txt leaves only the full path of a.mp4.
        var selected = paths.Where(File.Exists).Where(MediaFiles.IsMedia).Select(Path.GetFullPath).ToArray();
        if (selected.Length == 0) { Status("MP4, MOV, MKV 등 지원하는 영상·음성 파일을 선택해주세요."); return; }
        _queue.Add(selected);
        QueueCount.Text = $"{_queue.Items.Count}개";
        EmptyQueue.IsVisible = _queue.Items.Count == 0;
        QueueList.IsVisible = _queue.Items.Count > 0;
        // Finds the first queue entry with the first selected path, which may be an entry already
        // queued earlier.
        var index = _queue.Items.ToList().FindIndex(x => x.Path == selected[0]);
        if (_queue.Select(index) is { } item) await OpenItemAsync(item);
    }

    internal async Task OpenActivatedFilesAsync(IEnumerable<string> paths)
    {
        var files = paths.ToArray();
        // Returns early if the engine failed, then polls every 30 ms until any open in progress
        // finishes.
        if (!await _engineReady.Task || _closing || _closed) return;
        while (_opening && !_closing) await Task.Delay(30);
        await AddAndPlayAsync(files);
        Activate();
    }

    private async Task OpenItemAsync(QueueItem item)
    {
        if (_engine is null) { Status("재생 엔진이 준비되지 않았습니다."); return; }
        // A second open while one is running is dropped silently rather than queued.
        if (_opening || _closing) return;
        _opening = true;
        try
        {
            Status("영상을 여는 중…");
            Welcome.IsVisible = false; CenterControls.IsVisible = true;
            PlaylistLayer.IsVisible = false; SettingsPanel.IsVisible = false;
            ShowChrome();
            MediaTitle.Text = item.Name;
            Title = item.Name + " — We Player";
            QueueList.SelectedItem = item;
            QueueList.ScrollIntoView(item);
            _trackSignature = "";
            SubtitleDelayText.Text = "0.0초";
            await _engine.OpenAsync(item.Path);
        }
        catch (Exception ex)
        {
            Welcome.IsVisible = true; CenterControls.IsVisible = false;
            Status("파일을 열지 못했습니다.");
            await MessageAsync("재생 오류", ex.Message);
        }
        finally { _opening = false; }
    }

    private static FilePickerFileType MediaType => new("동영상·음악")
    { Patterns = MediaFiles.MediaExtensions.Select(x => "*" + x).ToArray() };
    private static FilePickerFileType SubtitleType => new("자막 파일")
    { Patterns = MediaFiles.SubtitleExtensions.Select(x => "*" + x).ToArray() };

    private async void OpenMedia_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "We Player에서 재생", AllowMultiple = true,
                FileTypeFilter = [MediaType]
            });
            RaiseOverlay();
            // Picker entries with no local path are discarded.
            await AddAndPlayAsync(files.Select(x => x.TryGetLocalPath()).OfType<string>());
        }
        catch (Exception ex) { await MessageAsync("파일 열기", ex.Message); }
    }

    private async void OpenSubtitle_Click(object? sender, RoutedEventArgs e)
    {
        // A subtitle needs a current media path to attach to.
        if (_engine?.CurrentPath is null)
        {
            Status("먼저 영상을 열어주세요."); return;
        }
        try
        {
            var subtitle = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "자막 열기", AllowMultiple = false, FileTypeFilter = [SubtitleType]
            })).FirstOrDefault()?.TryGetLocalPath();
            RaiseOverlay();
            if (subtitle is not null) LoadSubtitle(subtitle);
        }
        catch (Exception ex) { await MessageAsync("자막 열기", ex.Message); }
    }

    private void LoadSubtitle(string path)
    {
        // Comparing with true also covers a null engine, which takes the failure branch.
        if (_engine?.AddSubtitle(path) == true)
        {
            _trackSignature = string.Empty;
            Status("자막 불러옴 · " + Path.GetFileName(path));
        }
        else Status("자막을 열지 못했습니다. 재생 중인 영상과 자막 형식을 확인해주세요.");
    }

    private void Files_DragOver(object? sender, DragEventArgs e)
    {
        // Only drags that carry files are accepted, and as copies.
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Files_Drop(object? sender, DragEventArgs e)
    {
        try
        {
            // A drop without a file list becomes an empty array.
            var paths = (e.Data.GetFiles()?.Select(x => x.TryGetLocalPath()).OfType<string>() ?? []).ToArray();
            // Media is opened first and awaited, so subtitles in the same drop load after it; a
            // drop of only subtitles, or of nothing, skips the queue entirely.
            if (!paths.All(MediaFiles.IsSubtitle)) await AddAndPlayAsync(paths);
            foreach (var subtitle in paths.Where(MediaFiles.IsSubtitle)) LoadSubtitle(subtitle);
        }
        catch (Exception ex) { await MessageAsync("파일 열기", ex.Message); }
    }
}
