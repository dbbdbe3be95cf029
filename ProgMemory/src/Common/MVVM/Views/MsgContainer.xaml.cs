/*
 * Window defined in XAML; its constructor only loads the markup.
 */
using System.Windows;

namespace ProgMemory.Common.MVVM.Views
{
    public partial class MsgContainer : Window
    {
        public MsgContainer()
        {
            InitializeComponent();
        }
    }
}
