/*
 * Provides a caption helper shared by the dialogs, and a dialog that creates or edits a user. Ask
 * fills text boxes and role check boxes from an existing user, or with defaults when none is
 * given. It shows the dialog through PasswordDialog.BuildDialog and turns the entries into a
 * UserEditorResult, or null if the dialog is not confirmed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TaltaVel.Client.Core;

namespace TaltaVel.Viewer.Views;

internal static class DialogParts
{
    /// <summary>
    /// The default top margin of 10 separates a caption from the control above it. Callers pass
    /// top: 0 for the first caption, and the bottom margin stays at 4.
    /// </summary>
    public static TextBlock Caption(Window owner, string text, double top = 10)
    {
        var c = new TextBlock { Text = text };
        c.Style = (Style)owner.FindResource("Caption");
        c.Margin = new(0, top, 0, 4);
        return c;
    }
}

public sealed record UserEditorResult(string UserName, string DisplayName, string? Email, string[] Roles);

/// <summary>Dialog for creating or editing a user.</summary>
public static class UserEditorDialog
{
    public static UserEditorResult? Ask(Window owner, ApiUser? existing)
    {
        var body = new StackPanel();

        var user = new TextBox { Text = existing?.UserName ?? "" };
        // The user name can be typed only when creating. On edit, the disabled box still holds the
        // existing name, and that name is returned.
        user.IsEnabled = existing is null;

        var display = new TextBox { Text = existing?.DisplayName ?? "" };
        var email = new TextBox { Text = existing?.Email ?? "" };

        var roles = new[] { "Technician", "Admin", "Auditor" }
            .Select(r =>
            {
                var check = new CheckBox { Content = r switch
                {
                    "Technician" => "Technician – connect to devices",
                    "Admin" => "Admin – manage users, devices and policies",
                    _ => "Auditor – read session history and audit log",
                }, Tag = r };
                // New users start with only Technician checked. On edit, a role is checked if
                // existing.Roles holds it in any letter case, so "admin" checks Admin.
                check.IsChecked = existing is null
                    ? r == "Technician"
                    : existing.Roles.Contains(r, StringComparer.OrdinalIgnoreCase);
                return check;
            })
            .ToList();

        body.Children.Add(DialogParts.Caption(owner, "User name (letters, digits, . _ - @)", top: 0));
        body.Children.Add(user);
        body.Children.Add(DialogParts.Caption(owner, "Display name"));
        body.Children.Add(display);
        body.Children.Add(DialogParts.Caption(owner, "Email (optional)"));
        body.Children.Add(email);
        body.Children.Add(DialogParts.Caption(owner, "Roles", top: 14));
        roles.ForEach(c => body.Children.Add(c));

        var dialog = PasswordDialog.BuildDialog(owner,
            existing is null ? "New user" : $"Edit {existing.UserName}",
            existing is null
                ? "A one-time password is generated. Give it to the user through a separate channel."
                : "Changing roles signs the user out of current sessions.",
            body, existing is null ? "Create" : "Save");

        (existing is null ? user : display).Focus();
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        // Roles come from each checked box's Tag, in Technician, Admin, Auditor order, so a user
        // holding "admin" comes back with "Admin". A blank or whitespace email becomes null.
        return new UserEditorResult(
            user.Text.Trim(),
            display.Text.Trim(),
            string.IsNullOrWhiteSpace(email.Text) ? null : email.Text.Trim(),
            roles.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToArray());
    }
}
