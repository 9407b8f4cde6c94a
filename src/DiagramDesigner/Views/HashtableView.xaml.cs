/*
 * Code-behind whose constructor only loads the control's XAML-defined content, adding nothing
 * else.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiagramDesigner.Views
{
    public partial class HashtableView : UserControl
    {
        public HashtableView()
        {
            InitializeComponent();
        }
    }
}
