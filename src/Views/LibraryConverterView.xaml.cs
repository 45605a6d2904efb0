/*
 * Code-behind for LibraryConverterView that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanriRel.Views
{
    public partial class LibraryConverterView : UserControl
    {
        public LibraryConverterView()
        {
            InitializeComponent();
        }
    }
}
