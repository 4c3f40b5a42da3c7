/*
 * Gives the window typed access to the controls its markup declares, so other parts of MainWindow
 * can use them as plain properties. Each property passes its own name through CallerMemberName to
 * Find, which searches the name scope on every access, and nothing is cached. A property therefore
 * works only after InitializeComponent has run, and its name must match the control's name and
 * type exactly.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;

namespace BrariVio.Linux.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Finds a control that InitializeComponent registered in the window's name scope, under the
    /// name of the property that asks for it.
    /// </summary>
    private T Find<T>([CallerMemberName] string name = "") where T : Control =>
        this.FindControl<T>(name) ?? throw new InvalidOperationException(name);

    /// <summary>
    /// Renaming one of these properties without renaming the control in the markup breaks its
    /// lookup. For example, PlatformLabel must stay the name of a TextBlock.
    /// </summary>
    private TextBlock PlatformLabel => Find<TextBlock>();
    private TextBlock PageTitle => Find<TextBlock>();
    private Button BackgroundButton => Find<Button>();
    private TextBlock Protection => Find<TextBlock>();
    private ScrollViewer ConnectionPage => Find<ScrollViewer>();
    private Grid ConnectionLayout => Find<Grid>();
    private StackPanel ConnectionControls => Find<StackPanel>();
    private Border StatusPanel => Find<Border>();
    private TextBlock ConnectionBadge => Find<TextBlock>();
    private TextBlock StateTitle => Find<TextBlock>();
    /// <summary>
    /// SignalIndicator and TrafficGraph are looked up in the same way, which needs them to derive
    /// from Control, as Find's constraint requires.
    /// </summary>
    private SignalIndicator Signal => Find<SignalIndicator>();
    private TextBlock StateDetail => Find<TextBlock>();
    private Button ConnectButton => Find<Button>();
    private Button StopButton => Find<Button>();
    private TextBlock SessionTime => Find<TextBlock>();
    private Border ConnectedSummary => Find<Border>();
    private TextBlock ConnectedPeer => Find<TextBlock>();
    private TextBlock ConnectedTransport => Find<TextBlock>();
    private TextBlock Budget => Find<TextBlock>();
    private Border SourcePanel => Find<Border>();
    private Button WifiTab => Find<Button>();
    private Button UsbTab => Find<Button>();
    private ComboBox Transport => Find<ComboBox>();
    private TextBlock TransportHint => Find<TextBlock>();
    private ComboBox DeviceList => Find<ComboBox>();
    private Button RefreshButton => Find<Button>();
    private StackPanel EmptyState => Find<StackPanel>();
    private TextBlock SourceHint => Find<TextBlock>();
    private Border TelemetryPanel => Find<Border>();
    private TextBlock Download => Find<TextBlock>();
    private TextBlock DownloadTotal => Find<TextBlock>();
    private TextBlock Upload => Find<TextBlock>();
    private TextBlock UploadTotal => Find<TextBlock>();
    private TextBlock Latency => Find<TextBlock>();
    private TextBlock ActiveFlows => Find<TextBlock>();
    private TextBlock NetworkText => Find<TextBlock>();
    private TrafficGraph Graph => Find<TrafficGraph>();
    private TextBlock LatestEvent => Find<TextBlock>();
    private Button OpenLogsButton => Find<Button>();
    private TextBlock TrafficTotal => Find<TextBlock>();
    private Grid LogsPage => Find<Grid>();
    private Border AnalysisPanel => Find<Border>();
    private TextBlock AnalysisMetrics => Find<TextBlock>();
    private TextBlock AnalysisHealth => Find<TextBlock>();
    private TextBlock AnalysisAdvice => Find<TextBlock>();
    private TextBlock SecuritySummary => Find<TextBlock>();
    private ComboBox LevelFilter => Find<ComboBox>();
    private TextBox LogSearch => Find<TextBox>();
    private Button ClearLogs => Find<Button>();
    private ListBox LogList => Find<ListBox>();
    private ScrollViewer SettingsPage => Find<ScrollViewer>();
    private TextBlock AppVersionText => Find<TextBlock>();
    private TextBlock SettingsUsage => Find<TextBlock>();
    private Button DownloadButton => Find<Button>();
    private ListBox TrustList => Find<ListBox>();
    private Button ForgetButton => Find<Button>();
    /// <summary>
    /// The navigation buttons resolve like any other control, so code that reads them repeatedly
    /// does a name-scope lookup each time.
    /// </summary>
    private Button ConnectionNav => Find<Button>();
    private Button LogsNav => Find<Button>();
    private Button SettingsNav => Find<Button>();
}
