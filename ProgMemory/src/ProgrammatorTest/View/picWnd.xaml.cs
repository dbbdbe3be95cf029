/*
 * User control defined in XAML; the constructor only loads it.
 */
using System.Windows.Controls;

namespace ProgMemory.ProgrammatorTest.View
{
    public partial class picWnd : UserControl
    {
        public picWnd()
        {
            InitializeComponent();
        }
    }
}
