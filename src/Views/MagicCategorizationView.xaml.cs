using System.Windows.Controls;

namespace LanriRel.Views;
public partial class MagicCategorizationView : UserControl { public MagicCategorizationView() => InitializeComponent(); }
