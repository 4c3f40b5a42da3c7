/*
 * Builds the whole main window in code rather than in markup: a header with the brand, three
 * navigation buttons and a status label, above a workspace that places the connection, activity
 * and settings pages in the same grid cell. Every control that other code must reach goes through
 * Named, which sets its Name and records it in the one NameScope that all builder methods share.
 * InitializeComponent attaches that scope to the window and completes it only after every builder
 * has run. Of the three pages, only the connection page starts visible. The stop button, the
 * connected summary, the transport picker and a few other elements also start hidden. Style
 * classes such as "nav", "selected", "primary", "panel" and "muted" are attached here only as
 * names; none of these methods defines a style.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Path = Avalonia.Controls.Shapes.Path;

namespace BrariVio.Linux.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shared brush for the thin separator lines and the panel borders. Avalonia reads the uint as
    /// ARGB, so the top byte sets the transparency. The brush is static and immutable, so one
    /// instance is reused by every control that references it.
    /// </summary>
    private static readonly IBrush LayoutLineBrush = new ImmutableSolidColorBrush(0x26FFFFFF);
    /// <summary>
    /// Accent brush reused by several captions: the connection badge, the connected-phone caption,
    /// the budget line and the download caption. Changing this one value recolours all of them
    /// together.
    /// </summary>
    private static readonly IBrush LayoutAccentBrush = new ImmutableSolidColorBrush(0xFF6AD9F4);

    /// <summary>
    /// The content tree is built first, and every Named call inside it registers into names. Only
    /// then is the scope attached to the window and completed. Avalonia's NameScope rejects
    /// registrations once it is complete, so any named control must be created before the Complete
    /// call. The minimum width of 760 still leaves about 712 px inside the workspace's 24 px side
    /// margins. That is enough for the connection columns to get roughly 331 and 381 px.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();
        Title = UiText.WindowTitle;
        Width = 1060;
        Height = 760;
        MinWidth = 760;
        MinHeight = 600;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://BrariVio.Linux.Desktop/Assets/brarivio.ico")));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                BuildHeader(names),
                BuildWorkspace(names)
            }
        };
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Returns the same control it receives, so a named control can be created inline inside a
    /// collection initializer. All builders share one scope, so each name string must be unique
    /// across the whole window.
    /// </summary>
    private static T Named<T>(NameScope names, string name, T control) where T : StyledElement
    {
        // The Name and the scope key use the same string, so a lookup by either one finds this
        // control.
        control.Name = name;
        // Avalonia's NameScope.Register throws if the name already belongs to a different element,
        // so a duplicated name makes window construction fail.
        names.Register(name, control);
        // The control is returned unchanged; Named never wraps it or copies it.
        return control;
    }

    /// <summary>
    /// The header grid has three columns: "Auto" for the brand on the left, "*" for the navigation
    /// buttons, and "Auto" for the status label on the right. The buttons are centred within
    /// whatever width the side columns leave, so they sit exactly in the window's middle only when
    /// the brand and the label have equal widths. The border is drawn on the bottom edge only,
    /// which gives a single 1 px separator under the header.
    /// </summary>
    private static Border BuildHeader(NameScope names) => new Border
    {
        Background = new ImmutableSolidColorBrush(0xFF141414),
        BorderBrush = LayoutLineBrush,
        BorderThickness = new Thickness(0, 0, 0, 1),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(24, 12, 24, 12),
            Children =
            {
                new StackPanel
                {
                    // Lays the logo and the product name side by side. The row is centred
                    // vertically so it lines up with the taller navigation buttons.
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 8,
                    Children =
                    {
                        new Image
                        {
                            // The bitmap is opened from an embedded avares resource synchronously
                            // while the header is built. Image stretches uniformly by default, so
                            // any source size is scaled to fit 28×28 with its aspect ratio kept.
                            Source = new Bitmap(AssetLoader.Open(new Uri("avares://BrariVio.Linux.Desktop/Assets/brand-mark.png"))),
                            Width = 28,
                            Height = 28
                        },
                        new TextBlock { Text = "AkışLink", FontSize = 22, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 6,
                    Children =
                    {
                        NavButton(names, "ConnectionNav", "M 10,7 L 7,7 C 1,7 1,17 7,17 L 10,17 M 14,7 L 17,7 C 23,7 23,17 17,17 L 14,17 M 8,12 L 16,12", UiText.Connection, true),
                        NavButton(names, "LogsNav", "M 1,13 L 6,13 L 10,4 L 14,20 L 18,11 L 23,11", UiText.Activity, false),
                        NavButton(names, "SettingsNav", "M 3,6 L 21,6 M 3,12 L 21,12 M 3,18 L 21,18 M 8,3 L 8,9 M 16,9 L 16,15 M 8,15 L 8,21", UiText.Settings, false)
                    }
                },
                Named(names, "PlatformLabel", new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    Text = UiText.DisconnectedIndicator,
                    Classes = { "muted" },
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                })
            }
        }
    };

    /// <summary>
    /// Creates one navigation button with an icon and a label. The name is registered in the shared
    /// scope. The icon string is Avalonia path-geometry markup. The selected flag only decides
    /// whether the "selected" class is added.
    /// </summary>
    private static Button NavButton(NameScope names, string name, string icon, string text, bool selected)
    {
        var button = Named(names, name, new Button
        {
            Classes = { "nav" },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new Path
                    {
                        // Stretch.Uniform scales the path's own coordinate box into 18×18 without
                        // distortion. No Fill is set, so only the outline is drawn. The stroke is
                        // bound to the Foreground of the nearest ancestor Button, so the icon
                        // always takes the button's text colour, including any colour a style
                        // applies on hover or through "selected".
                        Data = Geometry.Parse(icon),
                        Width = 18,
                        Height = 18,
                        Stretch = Stretch.Uniform,
                        [!Shape.StrokeProperty] = new Binding("Foreground")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
                        },
                        StrokeThickness = 1.6,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock { Text = text }
                }
            }
        });
        // Only the connection button is created with true. This matches the connection page being
        // the only page visible at startup.
        if (selected)
        {
            // This is a class, not a state property, so the selected look comes entirely from
            // whatever style targets "nav" together with "selected".
            button.Classes.Add("selected");
        }
        // The button is returned already registered, and the caller places it straight into the
        // header's children.
        return button;
    }

    /// <summary>
    /// The workspace has three rows: "Auto" for the title bar, "*" for the page area and "Auto" for
    /// the protection line. All three pages set Grid.Row to 1, so they overlap in the same cell. An
    /// element with IsVisible false takes no layout space, so the visible page alone fills the star
    /// row. The title grid sets no row and therefore falls into row 0.
    /// </summary>
    private static Grid BuildWorkspace(NameScope names) => new Grid
    {
        [Grid.RowProperty] = 1,
        RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        Margin = new Thickness(24, 20, 24, 16),
        Children =
        {
            new Grid
            {
                // The title sits in the star column and the minimize button in the "Auto" column.
                // The button keeps its natural width pinned to the right, and a long title can use
                // all the remaining width. PageTitle starts with the connection label, which
                // matches the page visible at startup.
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 18),
                Children =
                {
                    Named(names, "PageTitle", new TextBlock { Text = UiText.Connection, FontSize = 27, FontWeight = FontWeight.SemiBold }),
                    Named(names, "BackgroundButton", new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Content = UiText.Minimize,
                        Padding = new Thickness(12, 8, 12, 8)
                    })
                }
            },
            BuildConnectionPage(names),
            BuildLogsPage(names),
            BuildSettingsPage(names),
            Named(names, "Protection", new TextBlock
            {
                [Grid.RowProperty] = 2,
                Text = UiText.NormalNetwork,
                Classes = { "muted" },
                FontSize = 12,
                Margin = new Thickness(0, 12, 0, 0)
            })
        }
    };

    /// <summary>
    /// Horizontal scrolling is disabled, so the ScrollViewer measures its content at exactly the
    /// viewport width and scrolls only vertically; this is what lets the star columns divide the
    /// width. With "*,1.15*" and about 1012 px (1060 minus the two 24 px margins), the columns get
    /// about 1012/2.15 ≈ 471 and 541 px, less any vertical scrollbar. The left stack holds the
    /// status, summary and source panels. Its 20 px right margin is the gutter between the two
    /// columns.
    /// </summary>
    private static ScrollViewer BuildConnectionPage(NameScope names) => Named(names, "ConnectionPage", new ScrollViewer
    {
        [Grid.RowProperty] = 1,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Content = Named(names, "ConnectionLayout", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,1.15*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children =
            {
                Named(names, "ConnectionControls", new StackPanel
                {
                    Margin = new Thickness(0, 0, 20, 0),
                    Spacing = 14,
                    Children =
                    {
                        BuildStatusPanel(names),
                        BuildConnectedSummary(names),
                        BuildSourcePanel(names)
                    }
                }),
                BuildTelemetryPanel(names)
            }
        })
    });

    /// <summary>
    /// The gradient uses relative points, so it always runs diagonally from the top-left corner to
    /// the bottom-right corner at any panel size. The start button is created disabled and the stop
    /// button hidden. Both share the same height, font size and top margin, so the panel keeps its
    /// height if one is shown in place of the other.
    /// </summary>
    private static Border BuildStatusPanel(NameScope names) => Named(names, "StatusPanel", new Border
    {
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(22),
        BorderBrush = LayoutLineBrush,
        BorderThickness = new Thickness(1),
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromUInt32(0xE6212121), 0),
                new GradientStop(Color.FromUInt32(0xBF101010), 1)
            }
        },
        Child = new StackPanel
        {
            Children =
            {
                new Grid
                {
                    // The second column is fixed at 88 px to match the 88×88 SignalIndicator
                    // exactly. The state title wraps inside the star column instead of pushing the
                    // indicator aside.
                    ColumnDefinitions = new ColumnDefinitions("*,88"),
                    Children =
                    {
                        new StackPanel
                        {
                            // This stack has no Spacing, so the badge's 8 px bottom margin alone
                            // sets the gap between the badge and the state title.
                            Children =
                            {
                                Named(names, "ConnectionBadge", new TextBlock
                                {
                                    Text = UiText.OfflineBadge,
                                    FontSize = 11,
                                    Foreground = LayoutAccentBrush,
                                    Margin = new Thickness(0, 0, 0, 8)
                                }),
                                Named(names, "StateTitle", new TextBlock
                                {
                                    Text = UiText.Ready,
                                    FontSize = 30,
                                    FontWeight = FontWeight.SemiBold,
                                    TextWrapping = TextWrapping.Wrap
                                })
                            }
                        },
                        Named(names, "Signal", new SignalIndicator
                        {
                            [Grid.ColumnProperty] = 1,
                            Width = 88,
                            Height = 88,
                            VerticalAlignment = VerticalAlignment.Top
                        })
                    }
                },
                Named(names, "StateDetail", new TextBlock
                {
                    Text = UiText.StartPhoneSharing,
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 10, 0, 0)
                }),
                Named(names, "ConnectButton", new Button
                {
                    Content = UiText.Start,
                    Classes = { "primary" },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    FontSize = 17,
                    MinHeight = 54,
                    Margin = new Thickness(0, 20, 0, 0),
                    IsEnabled = false
                }),
                Named(names, "StopButton", new Button
                {
                    Content = UiText.Stop,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    FontSize = 17,
                    MinHeight = 54,
                    Margin = new Thickness(0, 20, 0, 0),
                    IsVisible = false
                }),
                Named(names, "SessionTime", new TextBlock
                {
                    Text = UiText.Disconnected,
                    Classes = { "muted" },
                    FontSize = 12,
                    Margin = new Thickness(0, 12, 0, 0)
                })
            }
        }
    });

    /// <summary>
    /// The summary starts hidden. ConnectedPeer starts with no text and Budget with a dash
    /// placeholder. The fixed captions are unnamed, so only the named lines can be found through
    /// the scope.
    /// </summary>
    private static Border BuildConnectedSummary(NameScope names) => Named(names, "ConnectedSummary", new Border
    {
        Classes = { "panel" },
        IsVisible = false,
        Child = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = UiText.ConnectedPhone, Foreground = LayoutAccentBrush, FontSize = 12 },
                Named(names, "ConnectedPeer", new TextBlock { FontSize = 23, FontWeight = FontWeight.SemiBold }),
                Named(names, "ConnectedTransport", new TextBlock { Text = UiText.EncryptedLan }),
                Named(names, "Budget", new TextBlock { Text = "—", Foreground = LayoutAccentBrush }),
                new TextBlock { Text = UiText.InternetSource, Classes = { "muted" }, FontSize = 12 },
                new TextBlock { Text = UiText.MobileSource, FontSize = 17 },
                new TextBlock { Text = UiText.BackgroundHint, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, FontSize = 13 }
            }
        }
    });

    /// <summary>
    /// "*,*" gives the two method tabs equal widths, and only WifiTab starts with the "selected"
    /// class. The Transport combo box holds two entries with the first one selected, but it starts
    /// hidden. DeviceList stretches in the star column next to the refresh button, which sits in an
    /// "Auto" column. The refresh button shows only a glyph, so AutomationProperties.Name gives
    /// screen readers a readable name for it. EmptyState groups the searching message and
    /// SourceHint, so one named element can show or hide both.
    /// </summary>
    private static Border BuildSourcePanel(NameScope names) => Named(names, "SourcePanel", new Border
    {
        Classes = { "panel" },
        Child = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = UiText.Method, FontSize = 17, FontWeight = FontWeight.SemiBold },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    Children =
                    {
                        Named(names, "WifiTab", new Button
                        {
                            Content = UiText.LocalNetwork,
                            Classes = { "selected" },
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        }),
                        Named(names, "UsbTab", new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "USB",
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        })
                    }
                },
                Named(names, "Transport", new ComboBox
                {
                    Items =
                    {
                        new ComboBoxItem { Content = UiText.MobileLan },
                        new ComboBoxItem { Content = "USB · Android" }
                    },
                    SelectedIndex = 0,
                    IsVisible = false
                }),
                Named(names, "TransportHint", new TextBlock { Text = UiText.LanHint, Classes = { "muted" } }),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        Named(names, "DeviceList", new ComboBox
                        {
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            MinHeight = 44
                        }),
                        Named(names, "RefreshButton", new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "↻",
                            [AutomationProperties.NameProperty] = UiText.Refresh,
                            Margin = new Thickness(8, 0, 0, 0)
                        })
                    }
                },
                Named(names, "EmptyState", new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = UiText.Searching },
                        Named(names, "SourceHint", new TextBlock
                        {
                            Text = UiText.StartPhoneSharing,
                            Classes = { "muted" },
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap
                        })
                    }
                })
            }
        }
    });

    /// <summary>
    /// Creates a new TextBlock on every call, because a control can have only one parent; "Mbps" is
    /// therefore built twice rather than shared. Bottom alignment plus the 5 px bottom margin
    /// places the 12 px unit near the baseline of the 32 px value beside it in the horizontal
    /// stack.
    /// </summary>
    private static TextBlock UnitText(string unit) => new TextBlock
    {
        Text = unit,
        Classes = { "muted" },
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(6, 0, 0, 5)
    };

    /// <summary>
    /// The panel sits in column 1 of the connection layout and is aligned to the top, so it keeps
    /// its own height instead of stretching to match the left column. From top to bottom it
    /// contains a title, a ruled 2×2 metric grid, the chart caption row, the 102 px graph, a ruled
    /// footer with the last event, and a hidden TrafficTotal line.
    /// </summary>
    private static Border BuildTelemetryPanel(NameScope names) => Named(names, "TelemetryPanel", new Border
    {
        [Grid.ColumnProperty] = 1,
        Classes = { "panel" },
        VerticalAlignment = VerticalAlignment.Top,
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = UiText.Traffic, FontSize = 22, FontWeight = FontWeight.SemiBold },
                new Border
                {
                    BorderBrush = LayoutLineBrush,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(0, 16, 0, 0),
                    Padding = new Thickness(0, 16, 0, 0),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                // The cell margins form the grid gaps. Left-column cells have a 14
                                // px right margin and top-row cells a 12 px bottom margin. The
                                // bottom-right cell has neither, so no extra space is left at the
                                // panel's edge.
                                Spacing = 7,
                                Margin = new Thickness(0, 0, 14, 12),
                                Children =
                                {
                                    new TextBlock { Text = UiText.Download, Foreground = LayoutAccentBrush, FontSize = 12 },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Children =
                                        {
                                            Named(names, "Download", new TextBlock { Text = UiText.ZeroRate, FontSize = 32, FontWeight = FontWeight.SemiBold }),
                                            UnitText("Mbps")
                                        }
                                    },
                                    Named(names, "DownloadTotal", new TextBlock { Text = UiText.EmptyTotal, Classes = { "muted" }, FontSize = 12 })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 7,
                                Margin = new Thickness(0, 0, 0, 12),
                                Children =
                                {
                                    new TextBlock { Text = UiText.Upload, Foreground = new ImmutableSolidColorBrush(0xFFA2BFFF), FontSize = 12 },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Children =
                                        {
                                            Named(names, "Upload", new TextBlock { Text = UiText.ZeroRate, FontSize = 32, FontWeight = FontWeight.SemiBold }),
                                            UnitText("Mbps")
                                        }
                                    },
                                    Named(names, "UploadTotal", new TextBlock { Text = UiText.EmptyTotal, Classes = { "muted" }, FontSize = 12 })
                                }
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 1,
                                Spacing = 7,
                                Margin = new Thickness(0, 0, 14, 12),
                                Children =
                                {
                                    new TextBlock { Text = UiText.DeviceResponse, Classes = { "muted" }, FontSize = 12 },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Children =
                                        {
                                            Named(names, "Latency", new TextBlock { Text = "—", FontSize = 32, FontWeight = FontWeight.SemiBold }),
                                            UnitText("ms")
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.ColumnProperty] = 1,
                                Spacing = 7,
                                Children =
                                {
                                    new TextBlock { Text = UiText.ActiveConnections, Classes = { "muted" }, FontSize = 12 },
                                    Named(names, "ActiveFlows", new TextBlock { Text = "0", FontSize = 32, FontWeight = FontWeight.SemiBold }),
                                    Named(names, "NetworkText", new TextBlock { Text = UiText.WaitingNetwork, Classes = { "muted" }, FontSize = 12 })
                                }
                            }
                        }
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 24, 0, 6),
                    Children =
                    {
                        new TextBlock { Text = UiText.Traffic, Classes = { "muted" }, FontSize = 12 },
                        new TextBlock { [Grid.ColumnProperty] = 1, Text = UiText.ChartWindow, Classes = { "muted" }, FontSize = 12 }
                    }
                },
                Named(names, "Graph", new TrafficGraph { Height = 102 }),
                new Border
                {
                    BorderBrush = LayoutLineBrush,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 15, 0, 8),
                    Margin = new Thickness(0, 15, 0, 0),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                // LatestEvent sits in the star column and does not wrap by
                                // default. Its character-ellipsis trimming cuts a long event to
                                // one line instead of pushing the open-activity button out of its
                                // "Auto" column.
                                Spacing = 5,
                                Children =
                                {
                                    new TextBlock { Text = UiText.LastEvent, Classes = { "muted" }, FontSize = 12 },
                                    Named(names, "LatestEvent", new TextBlock
                                    {
                                        Text = UiText.Waiting,
                                        Classes = { "muted" },
                                        FontSize = 12,
                                        TextTrimming = TextTrimming.CharacterEllipsis
                                    })
                                }
                            },
                            Named(names, "OpenLogsButton", new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Content = UiText.OpenActivity,
                                FontSize = 12,
                                Padding = new Thickness(10, 5, 10, 5),
                                Margin = new Thickness(10, 0, 0, 0)
                            })
                        }
                    }
                },
                Named(names, "TrafficTotal", new TextBlock { IsVisible = false })
            }
        }
    });

    /// <summary>
    /// Three "Auto" rows hold the analysis panel, the hint and the filter bar. The star row gives
    /// LogList all the remaining height, and a ListBox scrolls its own items, so this page needs no
    /// outer ScrollViewer. In the filter row "160,*,Auto", the level combo box is fixed at 160 px,
    /// the search box takes the rest and the clear button keeps its natural width. LevelFilter
    /// starts on its first of three entries. AnalysisAdvice starts hidden. Log lines use a
    /// monospace font.
    /// </summary>
    private static Grid BuildLogsPage(NameScope names) => Named(names, "LogsPage", new Grid
    {
        [Grid.RowProperty] = 1,
        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
        IsVisible = false,
        Children =
        {
            Named(names, "AnalysisPanel", new Border
            {
                Classes = { "panel" },
                Margin = new Thickness(0, 0, 0, 12),
                Child = new StackPanel
                {
                    Spacing = 7,
                    Children =
                    {
                        SectionTitle(UiText.Analysis),
                        Named(names, "AnalysisMetrics", new TextBlock { Text = UiText.WaitingMeasurements, TextWrapping = TextWrapping.Wrap }),
                        Named(names, "AnalysisHealth", new TextBlock
                        {
                            Text = UiText.AnalysisHint,
                            Classes = { "muted" },
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap
                        }),
                        Named(names, "AnalysisAdvice", new TextBlock
                        {
                            Classes = { "muted" },
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap,
                            IsVisible = false
                        }),
                        Named(names, "SecuritySummary", new TextBlock
                        {
                            Text = UiText.NoSourceSecurity,
                            Foreground = new ImmutableSolidColorBrush(0xFF53DEC6),
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap
                        }),
                        new TextBlock { Text = UiText.AnalysisScope, Classes = { "muted" }, FontSize = 11, TextWrapping = TextWrapping.Wrap }
                    }
                }
            }),
            new TextBlock
            {
                [Grid.RowProperty] = 1,
                Text = UiText.LogHint,
                Classes = { "muted" },
                Margin = new Thickness(0, 0, 0, 10)
            },
            new Grid
            {
                [Grid.RowProperty] = 2,
                ColumnDefinitions = new ColumnDefinitions("160,*,Auto"),
                Margin = new Thickness(0, 0, 0, 14),
                Children =
                {
                    Named(names, "LevelFilter", new ComboBox
                    {
                        Items =
                        {
                            new ComboBoxItem { Content = UiText.AllEvents },
                            new ComboBoxItem { Content = UiText.WarningsErrors },
                            new ComboBoxItem { Content = UiText.ErrorsOnly }
                        },
                        SelectedIndex = 0
                    }),
                    Named(names, "LogSearch", new TextBox
                    {
                        [Grid.ColumnProperty] = 1,
                        PlaceholderText = UiText.SearchEvents,
                        Margin = new Thickness(10, 0, 10, 0)
                    }),
                    Named(names, "ClearLogs", new Button
                    {
                        [Grid.ColumnProperty] = 2,
                        Content = UiText.Clear
                    })
                }
            },
            Named(names, "LogList", new ListBox
            {
                [Grid.RowProperty] = 3,
                FontFamily = new FontFamily("monospace"),
                FontSize = 12
            })
        }
    });

    /// <summary>
    /// Returns a new instance on each call, for the same single-parent reason as UnitText. It gives
    /// every section heading on the activity and settings pages the same size and weight.
    /// </summary>
    private static TextBlock SectionTitle(string text) => new TextBlock
    {
        Text = text,
        FontSize = 18,
        FontWeight = FontWeight.SemiBold
    };

    /// <summary>
    /// The settings page starts hidden, and its ScrollViewer lets a tall list of sections scroll.
    /// The outer stack puts 22 px between its children. The trusted-devices title, TrustList and
    /// ForgetButton are direct children of that stack, so they are also separated by 22 px rather
    /// than the 8–10 px used inside the other sections. The buttons are aligned left because a
    /// vertical StackPanel would otherwise stretch them across its full width. TrustList keeps a
    /// height of at least 70 px, so the list area stays visible even when it has no items.
    /// AppVersionText starts with no text.
    /// </summary>
    private static ScrollViewer BuildSettingsPage(NameScope names) => Named(names, "SettingsPage", new ScrollViewer
    {
        [Grid.RowProperty] = 1,
        IsVisible = false,
        Content = new StackPanel
        {
            Spacing = 22,
            Children =
            {
                new StackPanel
                {
                    // The 8 px spacing keeps the app name and the version line closer together
                    // than the 22 px gap between sections.
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "AkışLink", FontSize = 22, FontWeight = FontWeight.SemiBold },
                        Named(names, "AppVersionText", new TextBlock { Classes = { "muted" } })
                    }
                },
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        SectionTitle(UiText.Session),
                        Named(names, "SettingsUsage", new TextBlock { Text = UiText.EmptyUsage })
                    }
                },
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        SectionTitle(UiText.Help),
                        new TextBlock { Text = UiText.HelpText, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap }
                    }
                },
                Named(names, "DownloadButton", new Button
                {
                    Content = UiText.Website,
                    HorizontalAlignment = HorizontalAlignment.Left
                }),
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        SectionTitle(UiText.MobileProtection),
                        new TextBlock { Text = UiText.RecoveryHint, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap }
                    }
                },
                SectionTitle(UiText.TrustedDevices),
                Named(names, "TrustList", new ListBox { MinHeight = 70 }),
                Named(names, "ForgetButton", new Button
                {
                    Content = UiText.ForgetDevice,
                    HorizontalAlignment = HorizontalAlignment.Left
                })
            }
        }
    });
}
