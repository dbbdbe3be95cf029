/*
 * Markup-only user control; the constructor just loads its XAML.
 */
using System.Windows.Controls;

namespace ProgMemory.VELLARA.View
{
    public partial class toggleModeWnd : UserControl
    {
        public toggleModeWnd()
        {
            InitializeComponent();
        }
    }
}
