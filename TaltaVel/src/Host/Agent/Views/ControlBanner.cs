using System.Windows;
using System.Windows.Controls;
using TaltaVel.Core.Protocol;

namespace TaltaVel.Host.Agent.Views;

/// <summary>
/// A small always-on-top window for one session that controls this computer: who, which mode and
/// since when, with an End button. Banners stack down from the top right corner by their index.
/// </summary>
public sealed class ControlBanner : Window
{
    const double BannerWidth = 340, BannerHeight = 78, Gap = 8;

    bool _closed;

    public ControlBanner(string technicianName, SessionMode mode, DateTime startedUtc, int index, Func<Task> end)
    {
        Title = "TaltaVel session";
        Width = BannerWidth;
        Height = BannerHeight;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var area = SystemParameters.WorkArea;
        Left = area.Right - BannerWidth - Gap;
        Top = area.Top + Gap + index * (BannerHeight + Gap);

        var who = new TextBlock { Text = technicianName, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var what = new TextBlock
        {
            Text = (mode == SessionMode.Unattended ? "Unattended access" : "Attended session")
                + $" since {startedUtc.ToLocalTime():HH:mm}",
            Style = (Style)FindResource("Muted"),
        };
        var button = new Button
        {
            Content = "End",
            MinWidth = 70,
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)FindResource("PrimaryButton"),
        };
        // The banner stays until the session is gone from the agent, which then closes it; a
        // failed end is reported (the app's unhandled-exception handler) and can be tried again.
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await end(); }
            catch (Exception) { button.IsEnabled = true; throw; }
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(who);
        text.Children.Add(what);
        var row = new DockPanel();
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        row.Children.Add(text);

        var border = new Border { BorderThickness = new(2), Padding = new(12, 8, 12, 8), Child = row, Background = System.Windows.Media.Brushes.White };
        border.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
        Content = border;
        Closed += (_, _) => _closed = true;
    }

    /// <summary>Closes the banner because its session has ended; does not end anything.</summary>
    public void CloseForSessionEnd()
    {
        if (!_closed)
            Close();
    }
}
