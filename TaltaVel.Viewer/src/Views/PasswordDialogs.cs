/*
 * Builds three modal dialogs on PasswordDialog.BuildDialog: a one-time password display with a
 * copy button, a change-password form, and a two-factor setup form with a QR image and a code
 * field. Each method puts its controls in a StackPanel and passes it to BuildDialog with a title,
 * message and button label. It then calls ShowDialog. The two asking dialogs return the entered
 * values when ShowDialog yields true and null otherwise, and the display dialog returns nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaltaVel.Client.Core;

namespace TaltaVel.Viewer.Views;

/// <summary>
/// One-time password display.
/// </summary>
public static class TemporaryPasswordDialog
{
    /// <summary>
    /// The password sits in a read-only monospace box, so it can be selected but not edited. The
    /// call blocks until the modal dialog closes.
    /// </summary>
    public static void Show(Window owner, string userName, string temporaryPassword)
    {
        var body = new StackPanel();

        var passwordText = new TextBox
        {
            Text = temporaryPassword,
            IsReadOnly = true,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 18,
        };

        var copy = new Button { Content = "Copy", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 8, 0, 0) };
        copy.Click += (_, _) =>
        {
            // The button text changes to "Copied" only after SetText returns. If the clipboard
            // call throws, the exception is dropped and the button still reads "Copy".
            try { Clipboard.SetText(temporaryPassword); copy.Content = "Copied"; }
            catch (Exception) { }
        };

        body.Children.Add(passwordText);
        body.Children.Add(copy);
        body.Children.Add(new TextBlock
        {
            Text = "This password is shown only once. The user must replace it at first sign-in.",
            Style = (Style)owner.FindResource("Caption"),
            Margin = new(0, 12, 0, 0),
        });

        var dialog = PasswordDialog.BuildDialog(owner, "One-time password",
            $"Give this password to {userName} through a separate channel, such as in person or by phone.",
            body, "Done");
        dialog.ShowDialog();
    }
}

/// <summary>Change-password flow (signed-in user).</summary>
public static class ChangePasswordDialog
{
    /// <summary>
    /// Returns the current and new password once the new and confirm boxes match, or null when the
    /// dialog is closed without confirming.
    /// </summary>
    public static (string Current, string NewPassword)? Ask(Window owner)
    {
        var body = new StackPanel();
        var current = new PasswordBox();
        var next = new PasswordBox();
        var confirm = new PasswordBox();
        var error = new TextBlock
        {
            Foreground = (Brush)owner.FindResource("AccentBrush"),
            Margin = new(0, 8, 0, 0),
        };

        body.Children.Add(DialogParts.Caption(owner, "Current password", top: 0));
        body.Children.Add(current);
        body.Children.Add(DialogParts.Caption(owner, "New password (12+ characters, three character classes)"));
        body.Children.Add(next);
        body.Children.Add(DialogParts.Caption(owner, "Confirm new password"));
        body.Children.Add(confirm);
        body.Children.Add(error);

        // Each pass builds a new dialog around the same PasswordBox objects, so what was typed
        // before a mismatch is still there, and the error line shows the reason.
        while (true)
        {
            var dialog = PasswordDialog.BuildDialog(owner, "Change password",
                "Other signed-in sessions are ended when you change your password.",
                body, "Change");
            current.Focus();

            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            // String inequality is ordinal, so "Abc" and "abc" count as a mismatch.
            if (next.Password != confirm.Password)
            {
                error.Text = "The new passwords do not match.";
                // The boxes and the error message move to a fresh panel as they are.
                body = DetachChildren(body);
                continue;
            }

            return (current.Password, next.Password);
        }
    }

    /// <summary>
    /// A WPF element can have only one parent, so each child must leave the old panel before
    /// joining the new one. The list is copied before Clear so the children survive it. Order is
    /// kept: the three captions, three boxes and the error line appear as before.
    /// </summary>
    private static StackPanel DetachChildren(StackPanel old)
    {
        var children = old.Children.Cast<UIElement>().ToList();
        old.Children.Clear();
        var fresh = new StackPanel();
        children.ForEach(c => fresh.Children.Add(c));
        return fresh;
    }
}

/// <summary>Two-factor setup: QR + manual secret, then verify a first code.</summary>
public static class MfaSetupDialog
{
    /// <summary>
    /// Returns the code text exactly as typed, untrimmed, when the dialog is confirmed, or null
    /// otherwise. The code is not checked here.
    /// </summary>
    public static string? Ask(Window owner, ApiMfaSetup setup)
    {
        var body = new StackPanel();

        // The white padded border gives the QR image a light margin against the dialog background.
        body.Children.Add(new Border
        {
            Background = System.Windows.Media.Brushes.White,
            Padding = new(8),
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new(6),
            Child = new System.Windows.Controls.Image
            {
                Source = Views.QrCode.Render(setup.OtpAuthUri),
                Width = 180, Height = 180,
            },
        });

        body.Children.Add(DialogParts.Caption(owner, "Or enter this key manually"));
        body.Children.Add(new TextBox
        {
            Text = setup.Secret,
            IsReadOnly = true,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        });

        var code = new TextBox { FontSize = 18, MaxLength = 7 };
        body.Children.Add(DialogParts.Caption(owner, "6-digit code from the app"));
        body.Children.Add(code);

        var dialog = PasswordDialog.BuildDialog(owner, "Set up two-factor authentication",
            "Scan the code with Microsoft Authenticator, Google Authenticator or a similar app.",
            body, "Turn on");
        code.Focus();

        return dialog.ShowDialog() == true ? code.Text : null;
    }
}
