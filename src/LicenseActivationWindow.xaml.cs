using System.Windows;
using LanriRel.Services.Interfaces;

namespace LanriRel;

/// <summary>
/// Sends a licence key to the licence service. Closes with DialogResult true once the licence
/// allows use; a refusal shows the server's Store_Error_{code} text.
/// </summary>
public partial class LicenseActivationWindow : Window
{
    private readonly ILicenseService _license;

    public LicenseActivationWindow(ILicenseService license)
    {
        _license = license;
        InitializeComponent();
        Loaded += (_, _) => KeyBox.Focus();
    }

    private string Text(string key) => TryFindResource(key) as string ?? key;

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            Feedback.Text = Text("License_EmptyKey");
            return;
        }
        ActivateButton.IsEnabled = false;
        try
        {
            var state = await _license.ActivateAsync(key);
            if (_license.CanUseApplication)
            {
                DialogResult = true;
                return;
            }
            Feedback.Text = TryFindResource($"Store_Error_{state.RejectionCode}") as string ?? Text("License_Refused");
        }
        finally
        {
            if (IsLoaded) ActivateButton.IsEnabled = true;
        }
    }
}
