using System.Windows.Controls;

namespace ProgMemory.Common.MVVM.Views
{
    /// <summary>
    /// Hex-редактор главных окон (DataContext - hexVM)
    /// </summary>
    public partial class hexView : UserControl, IHexEditorView
    {
        public hexView()
        {
            InitializeComponent();
        }

        public byte[] getBytes() => editor.GetAllBytes();

        /// <summary>
        /// Moves the editor to the given byte position.
        /// </summary>
        public void update(int position) => editor.SetPosition(position);

        // 0 - 8 бит, 1 - 16 бит, 2 и 3 - 32 бита
        public void bitness(int b) => editor.BytesGroup = b == 0 ? 1 : b == 1 ? 2 : 4;
    }
}
