/*
 * Shows a message box style dialog: it maps MessageBoxButton and MessageBoxImage to localized
 * buttons, a coloured status icon and an optional confirmation checkbox. The constructor sets
 * every piece of state, including the fallback Result. Each click handler then calls Finish, which
 * stores the answer and closes the window. For Warning or Error dialogs that have more than one
 * button, the Yes and Confirm buttons stay disabled until Confirmation_Changed sees the checkbox
 * ticked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LanriRel.Helpers;

namespace LanriRel.Views;

/// <summary>
/// Modal surface used for application feedback.
/// </summary>
public partial class ModernDialogWindow : Window
{
    private readonly MessageBoxButton _buttons;
    private readonly MessageBoxResult _defaultResult;
    private readonly bool _requiresConfirmation;

    /// <summary>
    /// A window closed without going through Finish, for example by Alt+F4, keeps the answer
    /// that Cancel_Click gives, which the constructor sets.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public ModernDialogWindow(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        InitializeComponent();
        _buttons = buttons;
        _defaultResult = defaultResult;
        // For example, YesNo falls back to No, OK falls back to OK, and OKCancel or YesNoCancel
        // fall back to Cancel.
        Result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        _requiresConfirmation = buttons != MessageBoxButton.OK && (icon == MessageBoxImage.Warning || icon == MessageBoxImage.Error);

        Title = caption;
        Heading.Text = caption;
        MessageText.Text = message;
        // Example: a 1000 pixel wide work area gives MaxWidth min(640, 968) = 640 and Width 560.
        // The floor of 280 applies on very narrow screens.
        MaxWidth = Math.Max(280, Math.Min(640, SystemParameters.WorkArea.Width - 32));
        Width = Math.Min(560, MaxWidth);
        MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 32);
        DialogScroll.MaxHeight = Math.Max(140, MaxHeight - 80);
        // The confirmation panel needs extra height, so 430 is reserved instead of 370. For
        // example, a 768 pixel MaxHeight limits the message to min(340, 338) = 338.
        MessageText.MaxHeight = Math.Max(48, Math.Min(340, MaxHeight - (_requiresConfirmation ? 430 : 370)));

        bool usesConfirmation = buttons != MessageBoxButton.OK;
        CancelButton.Visibility = usesConfirmation ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Content = LocalizationHelper.GetString("Dialog_Cancel", "Cancelar");
        CloseButton.ToolTip = CancelButton.Content;
        PrimaryButton.Content = LocalizationHelper.GetString(usesConfirmation ? "Dialog_Confirm" : "Dialog_Accept", usesConfirmation ? "Confirmar" : "Aceptar");
        ConfirmationLabel.Text = LocalizationHelper.GetString("Dialog_Review", "Revisé los detalles y confirmo esta acción.");
        if (buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel)
        {
            PrimaryButton.Content = LocalizationHelper.GetString("Dialog_Yes", "Sí");
            SecondaryButton.Content = LocalizationHelper.GetString("Dialog_No", "No");
            SecondaryButton.Visibility = Visibility.Visible;
        }
        // This runs after the Yes/No labels, so a caption containing "actualiza" replaces "Sí" as
        // well as "Confirmar".
        if (caption.Contains("actualiza", StringComparison.OrdinalIgnoreCase)) PrimaryButton.Content = LocalizationHelper.GetString("Dialog_Update", "Actualizar ahora");
        ConfirmationPanel.Visibility = _requiresConfirmation ? Visibility.Visible : Visibility.Collapsed;
        PrimaryButton.IsEnabled = !_requiresConfirmation;
        SecondaryButton.IsEnabled = !_requiresConfirmation;
        // Enter triggers the primary button only when it is enabled and the default answer is not
        // No or Cancel. Confirmation_Changed applies the same rule again.
        PrimaryButton.IsDefault = !_requiresConfirmation && defaultResult != MessageBoxResult.No && defaultResult != MessageBoxResult.Cancel;

        if (icon == MessageBoxImage.Warning || icon == MessageBoxImage.Error)
        {
            Color severity = icon == MessageBoxImage.Error ? Color.FromRgb(255, 111, 120) : Color.FromRgb(255, 196, 92);
            SetStatus(severity, icon == MessageBoxImage.Error ? "×" : "!");
            if (_requiresConfirmation)
            {
                PrimaryButton.Background = new SolidColorBrush(severity);
                PrimaryButton.BorderBrush = PrimaryButton.Background;
            }
        }
        else if (icon == MessageBoxImage.Question)
        {
            SetStatus(Color.FromRgb(0, 213, 237), "?");
        }
        else if (new[] { "éxito", "sucesso", "success", "completad", "finalizad" }.Any(term => caption.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            SetStatus(Color.FromRgb(52, 211, 153), null);
        }
        else
        {
            SetStatus(Color.FromRgb(0, 213, 237), "i");
        }

        Loaded += (_, _) =>
        {
            // Dialogs with more than one choice put focus on Cancel rather than on the primary
            // action.
            if (usesConfirmation) CancelButton.Focus(); else PrimaryButton.Focus();
            // The entrance animation is skipped when the system turns client-area animations off.
            if (!SystemParameters.ClientAreaAnimation) return;
            DialogSurface.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
            DialogSurface.RenderTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        };
    }

    private void SetStatus(Color color, string? glyph)
    {
        StatusCircle.Background = new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B));
        StatusPath.Stroke = new SolidColorBrush(color);
        StatusGlyph.Foreground = new SolidColorBrush(color);
        // The path and the text glyph are never visible together. A null glyph selects the path.
        StatusPath.Visibility = glyph == null ? Visibility.Visible : Visibility.Collapsed;
        StatusGlyph.Visibility = glyph == null ? Visibility.Collapsed : Visibility.Visible;
        StatusGlyph.Text = glyph ?? string.Empty;
    }

    private void Confirmation_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox counts only when it is ticked. A cleared or indeterminate checkbox keeps
        // both answer buttons disabled.
        bool enabled = !_requiresConfirmation || ConfirmationCheck.IsChecked == true;
        PrimaryButton.IsEnabled = enabled;
        SecondaryButton.IsEnabled = enabled;
        PrimaryButton.IsDefault = enabled && _defaultResult != MessageBoxResult.No && _defaultResult != MessageBoxResult.Cancel;
    }

    private void Finish(MessageBoxResult result)
    {
        Result = result;
        Close();
    }

    /// <summary>
    /// Yes/No style dialogs answer Yes, and every other button set answers OK.
    /// </summary>
    private void Primary_Click(object sender, RoutedEventArgs e) => Finish(_buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK);
    private void Secondary_Click(object sender, RoutedEventArgs e) => Finish(MessageBoxResult.No);
    /// <summary>
    /// The close button and Escape also end up here, and answer with the result the constructor
    /// set. YesNo has no Cancel result, so it answers No.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(Result);

    private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // This is a preview handler, so it sees Escape before the focused control can handle it.
        if (e.Key != Key.Escape) return;
        Cancel_Click(sender, e);
        e.Handled = true;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be held down. Clicks that start on a Button in the
        // header are passed on to that button instead of moving the window.
        if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not System.Windows.Controls.Button) DragMove();
    }
}
