using System.Windows.Controls;
namespace LanriRel.Views;
public partial class MetadataView : UserControl { public MetadataView() => InitializeComponent(); }
