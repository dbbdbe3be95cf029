using ProgMemory.Common.MVVM.Views;
using System.Windows.Controls;

namespace ProgMemory.ELLEZA.View
{
    public partial class mainWnd : UserControl, IHexEditorView
    {
        public mainWnd()
        {
            InitializeComponent();
        }

        public byte[] getBytes() => hex.getBytes();

        public void update(int position) => hex.update(position);

        public void bitness(int b) => hex.bitness(b);
    }
}
