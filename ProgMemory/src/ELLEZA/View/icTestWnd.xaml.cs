/*
 * User control whose content lives entirely in its XAML markup.
 */
using System.Windows.Controls;

namespace ProgMemory.ELLEZA.View
{
    public partial class icTestWnd : UserControl
    {
        public icTestWnd()
        {
            InitializeComponent();
        }
    }
}
