/*
 * Derives from HexEditorWnd, so editor calls reach the child named hex.
 */
using ProgMemory.Common.MVVM.Views;

namespace ProgMemory.ELLEZA.View
{
    public partial class mainWnd : HexEditorWnd
    {
        public mainWnd()
        {
            InitializeComponent();
        }
    }
}
