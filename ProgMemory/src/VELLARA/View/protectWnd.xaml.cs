/*
 * User control built wholly from XAML markup loaded at construction.
 */
using System.Windows.Controls;

namespace ProgMemory.VELLARA.View
{
    public partial class protectWnd : UserControl
    {
        public protectWnd()
        {
            InitializeComponent();
        }
    }
}
