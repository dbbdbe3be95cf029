/*
 * Inherits HexEditorWnd, whose methods look up and call the child named hex.
 */
using ProgMemory.Common.MVVM.Views;

namespace ProgMemory.VELLARA.View
{
    public partial class mainWnd : HexEditorWnd
    {
        public mainWnd()
        {
            InitializeComponent();
        }
    }
}
