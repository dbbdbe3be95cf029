/*
 * XAML-defined window; the constructor does nothing beyond loading its markup.
 */
using System.Windows;

namespace ProgMemory.Common.MVVM.Views
{
    public partial class WindowContainer : Window
    {
        public WindowContainer()
        {
            InitializeComponent();
        }
    }
}
