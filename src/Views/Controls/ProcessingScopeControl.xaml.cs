/*
 * Code-behind that only loads the control's XAML layout.
 */
namespace LanriRel.Views.Controls;

public partial class ProcessingScopeControl : System.Windows.Controls.UserControl
{
    public ProcessingScopeControl()
    {
        InitializeComponent();
    }
}
