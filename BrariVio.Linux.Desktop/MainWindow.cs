/*
 * Builds the main window: the constructor wires buttons, layout, tab switching and two timers, and
 * the Opened event runs InitializeAsync. Outside preview mode, initialization creates a private
 * data directory, holds an exclusive lock file, and builds the log, connection, trust store and
 * nearby network on a worker thread. After that it sets _ready and refreshes the list once. Log
 * and connection events are posted back to the UI thread. Refreshing depends on the selected tab:
 * index 0 lists LAN peers from the nearby network, and index 1 asks the connection for USB
 * devices.
 */
using BrariVio.Core;
using Avalonia.Controls;
using Avalonia.Threading;
using System.Collections.ObjectModel;

namespace BrariVio.Linux.Desktop;

public sealed partial class MainWindow : Window
{
    private readonly bool _preview;
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Newest entries come first, and the list is capped at 150.
    /// </summary>
    private readonly ObservableCollection<string> _logs = [];
    /// <summary>
    /// Polls every 3 seconds, but the tick handler only re-lists LAN peers while the app is idle
    /// and disconnected.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _animation = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly ConnectionSystemNotifications? _notifications;
    /// <summary>
    /// When set, the verification dialog links its timeout to this token instead of _life.
    /// </summary>
    private CancellationTokenSource? _operation;
    private Task? _action;
    /// <summary>
    /// The refresh tick reads State from here to decide whether polling is allowed.
    /// </summary>
    private ConnectionSnapshot _last = ConnectionSnapshot.Initial;
    private NearbyTrustStore? _trust;
    private NearbyNetwork? _nearby;
    private LinuxConnection? _connection;
    private DiagnosticLog? _log;
    /// <summary>
    /// Held open without sharing for the life of the window, so that a second process cannot open
    /// the same lock file.
    /// </summary>
    private FileStream? _instance;
    private bool _busy;
    private bool _closing;
    private bool _canClose;
    /// <summary>
    /// Set only after initialization succeeds; RefreshAsync and the refresh triggers do nothing
    /// until then.
    /// </summary>
    private bool _ready;

    public MainWindow() : this(false)
    {
    }

    public MainWindow(bool preview) : this(preview, null)
    {
    }

    internal MainWindow(bool preview, ConnectionSystemNotifications? notifications)
    {
        _preview = preview;
        // A notifications object passed in is used as given; otherwise preview gets none, and
        // notification errors are logged by type name only once _log exists.
        _notifications = notifications ?? (preview ? null : new ConnectionSystemNotifications(
            new NotifySendTransport().SendAsync,
            error => _log?.Write("WARN", "linux.notification", error.GetType().Name)));
        InitializeComponent();
        AppVersionText.Text = UiText.Format(UiText.Version, typeof(MainWindow).Assembly.GetName().Version?.ToString(3));
        LogList.ItemsSource = _logs;

        ConnectionNav.Click += (_, _) => Navigate(0);
        LogsNav.Click += (_, _) => Navigate(1);
        OpenLogsButton.Click += (_, _) => Navigate(1);
        SettingsNav.Click += (_, _) => Navigate(2);
        DownloadButton.Click += async (_, _) =>
        {
            try { await Launcher.LaunchUriAsync(new Uri("https://downloads.example")); }
            catch (Exception error) { ShowError(error); }
        };
        BackgroundButton.Click += (_, _) => WindowState = WindowState.Minimized;
        // Clicking a disabled tab leaves the selection unchanged.
        WifiTab.Click += (_, _) => { if (WifiTab.IsEnabled) Transport.SelectedIndex = 0; };
        UsbTab.Click += (_, _) => { if (UsbTab.IsEnabled) Transport.SelectedIndex = 1; };
        ClearLogs.Click += (_, _) => { _logs.Clear(); FilterLogs(); };
        LogSearch.TextChanged += (_, _) => FilterLogs();
        LevelFilter.SelectionChanged += (_, _) => FilterLogs();
        Opened += async (_, _) => await InitializeAsync();
        Closing += OnClosing;
        SizeChanged += (_, _) =>
        {
            // Below 850 pixels the second column collapses to zero, and the telemetry panel moves
            // to column 0, row 1, under the controls.
            var narrow = Width < 850;
            ConnectionLayout.ColumnDefinitions[1].Width = narrow ? new(0) : new(1.15, GridUnitType.Star);
            ConnectionControls.Margin = narrow ? new(0, 0, 0, 16) : new(0, 0, 20, 0);
            Grid.SetColumn(TelemetryPanel, narrow ? 0 : 1);
            Grid.SetRow(TelemetryPanel, narrow ? 1 : 0);
        };

        // The click is not awaited; the started task is kept in _action.
        ConnectButton.Click += (_, _) => _action = RunActionAsync(ConnectAsync);
        StopButton.Click += async (_, _) => await StopAsync();
        RefreshButton.Click += (_, _) => _action = RunActionAsync(RefreshAsync);
        ForgetButton.Click += (_, _) => _action = RunActionAsync(ForgetAsync);
        Transport.SelectionChanged += (_, _) =>
        {
            WifiTab.Classes.Set("selected", Transport.SelectedIndex == 0);
            UsbTab.Classes.Set("selected", Transport.SelectedIndex == 1);
            TransportHint.Text = Transport.SelectedIndex == 0
                ? UiText.LanHint
                : UiText.AndroidDevice;
            // Switching tabs refreshes only after initialization and while no action is busy.
            if (_ready && !_busy) _action = RunActionAsync(RefreshAsync);
        };
        DeviceList.SelectionChanged += (_, _) => UpdateButtons();
        _refresh.Tick += async (_, _) =>
        {
            if (_ready && !_busy && Transport.SelectedIndex == 0 && _last.State == "Disconnected") RefreshNearby();
        };
        _animation.Tick += (_, _) =>
        {
            // At 0.16 radians per 50 ms tick, Phase gains about 3.2 radians per second, so one
            // ring cycle takes about 2 seconds (2π / 3.2 ≈ 1.96).
            if (IsVisible && ConnectionPage.IsVisible && WindowState != WindowState.Minimized && IsActive && Signal.Flowing)
            {
                Signal.Phase += 0.16;
                Signal.InvalidateVisual();
            }
        };
        _animation.Start();
    }

    private async Task InitializeAsync()
    {
        if (_preview)
        {
            PlatformLabel.Text = UiText.Preview;
            StateDetail.Text = UiText.PreviewDetails;
            // In preview no keyring or network objects are created and _ready stays false, so
            // every refresh path returns early.
            RefreshButton.IsEnabled = StopButton.IsEnabled = ForgetButton.IsEnabled = Transport.IsEnabled = false;
            UpdateButtons();
            return;
        }
        try
        {
            StateDetail.Text = UiText.OpeningKeyring;
            await Task.Run(() =>
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                // The directory is limited to the owning user's read, write and execute bits.
                if (OperatingSystem.IsLinux()) File.SetUnixFileMode(AppPaths.DataDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                // If another instance already holds this file, the open throws, the catch shows
                // the error, and the window never becomes ready.
                _instance = new FileStream(Path.Combine(AppPaths.DataDirectory, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                _log = new DiagnosticLog();
                // Entries can arrive on any thread. Each one is inserted at the top, DEBUG entries
                // do not replace the latest event text, and the oldest entries are trimmed beyond
                // 150.
                _log.EntryReceived += entry => Dispatcher.UIThread.Post(() =>
                {
                    var text = LinuxStatusText.Localize(entry.Message);
                    _logs.Insert(0, $"{entry.Timestamp:HH:mm:ss}  {entry.Level}  {text}");
                    if (entry.Level != "DEBUG") LatestEvent.Text = text;
                    while (_logs.Count > 150) _logs.RemoveAt(_logs.Count - 1);
                    FilterLogs();
                });
                _connection = new LinuxConnection(_log);
                _connection.Changed += snapshot => Dispatcher.UIThread.Post(() => RenderState(snapshot));
                _trust = new NearbyTrustStore();
                // The callback reports false first and, second, whether the connection state is
                // Connected or Paused.
                _nearby = new NearbyNetwork(_trust, () => { var state = _connection!.Snapshot.State; return (false, state == "Connected" || state == "Paused"); },
                    (name, error) => _log!.Write("WARN", name, error.Message));
                // The confirm handler is assigned before Start, so it is in place when discovery
                // begins.
                _nearby.Confirm = ConfirmAsync;
                _nearby.Start();
            });
            _ready = true;
            StateDetail.Text = UiText.ChoosePhone;
            // A protection already active at startup overrides the "choose phone" text set just
            // before.
            if (_connection!.ProtectionActive)
            {
                StateDetail.Text = UiText.PreviousProtection;
                Protection.Text = UiText.ProtectionActive;
            }
            await RefreshAsync();
            _refresh.Start();
            _log!.Write("INFO", "linux.app.ready", "Linux arayüzü, anahtarlık ve cihaz keşfi hazır.");
        }
        catch (Exception error)
        {
            ShowError(error);
        }
    }

    private void RefreshNearby()
    {
        // The selected peer Id is kept so the selection survives the list rebuild; if that peer is
        // gone, the selection becomes null.
        var selected = (DeviceList.SelectedItem as LanChoice)?.Peer.Id;
        // Only peers that can share mobile data and are sharing right now are listed.
        var devices = _nearby!.Devices.Where(d => d.CanShareMobile && d.Sharing).ToArray();
        var items = devices.Select(d => new LanChoice(d)).ToArray();
        DeviceList.ItemsSource = items;
        DeviceList.SelectedItem = items.FirstOrDefault(choice => choice.Peer.Id == selected);
        EmptyState.IsVisible = devices.Length == 0;
        SourceHint.Text = UiText.LanPhoneHint;
        UpdateButtons();
    }

    private async Task RefreshAsync()
    {
        if (!_ready) return;
        if (Transport.SelectedIndex == 0)
        {
            RefreshNearby();
        }
        else
        {
            // The USB query runs on the thread pool with the lifetime token. Unlike the LAN list,
            // the previous selection is not restored; only a single device is auto-selected.
            var devices = await Task.Run(() => _connection!.DevicesAsync(_life.Token));
            DeviceList.ItemsSource = devices.Select(d => new UsbChoice(d)).ToArray();
            EmptyState.IsVisible = devices.Count == 0;
            SourceHint.Text = UiText.UsbPhoneHint;
            if (devices.Count == 1) DeviceList.SelectedIndex = 0;
        }
        // The trust list is reloaded whichever tab is selected.
        TrustList.ItemsSource = await Task.Run(() => _trust!.Peers());
    }
}
