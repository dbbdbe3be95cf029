/*
 * XAML user control with no logic beyond loading its markup.
 */
using System.Windows.Controls;

namespace ProgMemory.Common.MVVM.Views
{
    public partial class msgWnd : UserControl
    {
        public msgWnd()
        {
            InitializeComponent();
        }
    }
}
