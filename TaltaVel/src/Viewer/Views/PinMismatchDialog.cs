using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaltaVel.Core.Security;

namespace TaltaVel.Viewer.Views;

/// <summary>
/// Shown when a device presents an identity key that is not the one pinned for it.
///
/// The protocol cannot tell a reinstalled device from a man in the middle, so the only safety here
/// is a human check: both fingerprints, and a ceremony that starts with "don't connect".
/// </summary>
public static class PinMismatchDialog
{
    public static Task<bool> Ask(Window owner, string deviceNumber, string pinned, string presented)
    {
        var body = new System.Windows.Controls.StackPanel();
        body.Children.Add(new TextBlock { Text = "Previously pinned fingerprint", Style = (Style)owner.FindResource("Caption") });
        // Monospace so the two fingerprints line up character by character when compared.
        body.Children.Add(new TextBlock { Text = DevicePublicKey.FormatFingerprint(pinned), FontFamily = new FontFamily("Cascadia Mono, Consolas"), Margin = new Thickness(0, 0, 0, 8) });
        body.Children.Add(new TextBlock { Text = "Fingerprint presented now", Style = (Style)owner.FindResource("Caption") });
        body.Children.Add(new TextBlock { Text = DevicePublicKey.FormatFingerprint(presented), FontFamily = new FontFamily("Cascadia Mono, Consolas") });
        body.Children.Add(new TextBlock
        {
            Text = "This can be an attack: someone may be pretending to be this computer. It also happens after " +
                   "TaltaVel was reinstalled there. Ask the person at that computer to read the fingerprint " +
                   "from TaltaVel › Access & security and compare it with the one above.",
            Style = (Style)owner.FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0),
        });
        var acknowledge = new CheckBox { Content = "I compared the fingerprint with the person at that computer and it matches", Margin = new Thickness(0, 14, 0, 0) };
        body.Children.Add(acknowledge);

        var dialog = PasswordDialog.BuildDialog(owner, "Device identity changed",
            $"The identity key of device {deviceNumber} is different from the one seen before.", body, "Trust new key");
        // dont-connect is the default ("not connecting" is the safe outcome); trust is only
        // enabled once the verification checkbox is ticked.
        var parts = ((StackPanel)((Border)dialog.Content!).Child).Children;
        var buttonRow = (StackPanel)parts[^1];
        var dontConnect = (Button)buttonRow.Children[0];
        var trust = (Button)buttonRow.Children[1];
        dontConnect.Content = "Don't connect";
        dontConnect.IsDefault = true;
        dontConnect.Style = (Style)owner.FindResource("PrimaryButton");
        // Enter must never trust the key, so only Don't connect stays default.
        trust.IsDefault = false;
        trust.ClearValue(FrameworkElement.StyleProperty);
        // The checkbox starts unchecked, so trust stays disabled until it is ticked; unticking
        // disables it again.
        trust.IsEnabled = false;
        acknowledge.Checked += (_, _) => trust.IsEnabled = true;
        acknowledge.Unchecked += (_, _) => trust.IsEnabled = false;
        dialog.Loaded += (_, _) => dontConnect.Focus();

        // ShowDialog blocks, so the task is already complete; only a true dialog result trusts the
        // key.
        return Task.FromResult(dialog.ShowDialog() == true);
    }
}
