/*
 * Wraps nearby LAN peers and USB devices in small records whose ToString gives the text shown for
 * each row in the device list. ConfirmVerificationAsync opens a modal dialog that shows the peer's
 * name and a code, and returns true only when the user presses the confirm button. The dialog
 * closes itself with false if the current operation or the window lifetime is cancelled, or after
 * 75 seconds.
 */
using Avalonia.Controls;
using BrariVio.Core;

namespace BrariVio.Linux.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A peer that is both sharing and receiving shows as sharing, because the Sharing check comes
    /// first.
    /// </summary>
    private sealed record LanChoice(NearbyDevice Peer)
    {
        public override string ToString() =>
            $"{Peer.Name} · {Peer.Platform} · {(Peer.Sharing ? UiText.Sharing : Peer.Receiving ? UiText.Receiving : UiText.Available)}";
    }
    private sealed record UsbChoice(DeviceInfo Device)
    {
        /// <summary>
        /// Only the exact states "device" and "unauthorized" get their own text, and any other
        /// state string is shown as offline.
        /// </summary>
        public override string ToString() => Device.Model + " · " + (Device.State == "device" ? UiText.UsbReady : Device.State == "unauthorized" ? UiText.AllowOnPhone : UiText.Offline);
    }

    private async Task<bool> ConfirmVerificationAsync(NearbyDevice peer, string code)
    {
        var yes = new Button { Content = UiText.ConfirmCode, Classes = { "primary" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        var no = new Button { Content = UiText.Reject, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        var dialog = new Window
        {
            Title = UiText.VerifyDevice, Width = 410, Height = 360, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(28), Spacing = 18,
                Children =
                {
                    new TextBlock { Text = peer.Name, FontSize = 23, FontWeight = Avalonia.Media.FontWeight.SemiBold }, new TextBlock { Text = UiText.CompareCodes, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new TextBlock { Text = code, FontSize = 44, LetterSpacing = 6, Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6AD9F4")) }, yes, no,
                }
            }
        };
        yes.Click += (_, _) => dialog.Close(true); no.Click += (_, _) => dialog.Close(false);
        // The dialog follows the running operation's token when one exists and the window lifetime
        // token otherwise, so stopping either one rejects the code.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(_operation?.Token ?? _life.Token);
        source.CancelAfter(TimeSpan.FromSeconds(75));
        // The cancellation callback can run off the UI thread, so it posts the close to the
        // dispatcher; disposing the registration after the dialog returns stops a late timeout
        // from firing.
        using (source.Token.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog.Close(false))))
            return await dialog.ShowDialog<bool>(this);
    }
}
