/*
 * Another XAML-defined window; all its behaviour comes from markup loaded at construction.
 */
using System.Windows;

namespace ProgMemory.Common.MVVM.Views
{
    public partial class WindowContainerNoResize : Window
    {
        public WindowContainerNoResize()
        {
            InitializeComponent();
        }
    }
}
