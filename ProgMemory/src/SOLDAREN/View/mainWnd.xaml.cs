/*
 * The HexEditorWnd base forwards editor requests to the XAML child named hex.
 */
using ProgMemory.Common.MVVM.Views;

namespace ProgMemory.SOLDAREN.View
{
    public partial class mainWnd : HexEditorWnd
    {
        public mainWnd()
        {
            InitializeComponent();
        }
    }
}
