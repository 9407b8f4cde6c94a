/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace DiagramDesigner.Views
{
    public partial class TextView : UserControl
    {
        public TextView()
        {
            InitializeComponent();
        }
    }
}
