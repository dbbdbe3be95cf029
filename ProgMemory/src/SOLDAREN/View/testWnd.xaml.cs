/*
 * User control with no code beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace ProgMemory.SOLDAREN.View
{
    public partial class testWnd : UserControl
    {
        public testWnd()
        {
            InitializeComponent();
        }
    }
}
