/*
 * XAML-only user control; construction loads the markup and nothing else.
 */
using System.Windows.Controls;

namespace ProgMemory.ProgrammatorTest.View
{
    public partial class testWnd : UserControl
    {
        public testWnd()
        {
            InitializeComponent();
        }
    }
}
