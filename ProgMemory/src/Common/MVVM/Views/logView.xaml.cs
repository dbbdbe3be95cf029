/*
 * User control laid out in XAML; construction just loads that markup.
 */
using System.Windows.Controls;

namespace ProgMemory.Common.MVVM.Views
{
    public partial class logView : UserControl
    {
        public logView()
        {
            InitializeComponent();
        }
    }
}
