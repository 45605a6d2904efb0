/*
 * Shows ModernDialogWindow modally and returns the result the user chose. The dialog is owned by
 * the active window, or failing that the main window.
 */
using System.Windows;
using LanriRel.Views;

namespace LanriRel.Helpers;

/// <summary>
/// Shows the application's own dialog (Views/ModernDialogWindow) in place of a MessageBox.
/// </summary>
public static class AppDialog
{
    public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
    {
        var dialog = new ModernDialogWindow(message, caption, buttons, icon);
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog)
                    ?? Application.Current?.MainWindow;
        // An owner that is missing or hidden cannot parent the dialog, so the dialog is centred on
        // the screen instead.
        if (owner is { IsVisible: true } && owner != dialog) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog.Result;
    }
}
