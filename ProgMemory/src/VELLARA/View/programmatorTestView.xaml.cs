/*
 * XAML-defined user control; its constructor only calls InitializeComponent to load it.
 */
using System.Windows.Controls;

namespace ProgMemory.VELLARA.View
{
    public partial class programmatorTestView : UserControl
    {
        public programmatorTestView()
        {
            InitializeComponent();
        }
    }
}
