using System.Windows.Controls;
namespace LanriRel.Views;
public partial class MagicMetadataView : UserControl { public MagicMetadataView() => InitializeComponent(); }
