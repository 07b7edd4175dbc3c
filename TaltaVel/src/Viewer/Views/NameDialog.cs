using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TaltaVel.Viewer.Views;

/// <summary>Asks which name to show the person at the other computer, marked "not signed in".</summary>
public static class NameDialog
{
    /// <summary>Returns the name, or <c>null</c> when dismissed (Escape, or the dialog was closed).</summary>
    public static string? Ask(Window owner, string? current)
    {
        // MaxLength only limits typing; a longer current name is shown as is and can then fail the
        // 60 check below.
        var box = new TextBox { Text = current ?? "", MaxLength = 60, Margin = new Thickness(0, 8, 0, 0) };
        System.Windows.Automation.AutomationProperties.SetName(box, "Your name");
        var status = new TextBlock
        {
            Foreground = (Brush)owner.FindResource("ErrorBrush"),
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        var body = new StackPanel();
        body.Children.Add(box);
        body.Children.Add(status);

        var dialog = PasswordDialog.BuildDialog(
            owner, "Your name",
            "The person at the other computer sees this name, marked \"not signed in\", and " +
            "decides whether to accept. Unattended access also needs that computer's access password.",
            body, "Continue");
        // Loaded fires again each time body joins a new dialog, so every re-prompt refocuses and
        // selects the text.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // A too-short name must not silently become no name: re-prompt rather than claim success.
        while (dialog.ShowDialog() == true)
        {
            // Trimmed first: "  a " becomes "a", length 1, and is rejected.
            var name = box.Text.Trim();
            if (name.Length is >= 2 and <= 60) return name;
            status.Text = "Enter your name (2–60 characters).";
            // The dialog instance is spent once it has been shown.
            dialog = PasswordDialog.BuildDialog(owner, "Your name",
                "Enter the name the other side should see.", Detach(body), "Continue");
        }
        return null;
    }

    /// <summary>Reparent <paramref name="body"/> out of its previous dialog, so it can
    /// be put into the next one.</summary>
    private static UIElement Detach(Panel body)
    {
        // A WPF element can have only one logical parent, so adding it to the next dialog while
        // still attached throws.
        if (body.Parent is Panel p) p.Children.Remove(body);
        else if (body.Parent is Border b) b.Child = null;
        else if (body.Parent is ContentControl cc) cc.Content = null;
        return body;
    }
}
