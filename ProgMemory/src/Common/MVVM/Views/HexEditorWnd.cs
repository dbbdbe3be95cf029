using System.Windows.Controls;

namespace ProgMemory.Common.MVVM.Views
{
    /// <summary>
    /// Главное окно с hex-редактором: запросы WindowService передаются его hexView с именем "hex"
    /// </summary>
    public class HexEditorWnd : UserControl, IHexEditorView
    {
        /// <summary>
        /// Looked up on every call. This requires a child named "hex" of type hexView.
        /// </summary>
        private hexView hex => (hexView)FindName("hex");

        public byte[] getBytes() => hex.getBytes();

        public void update(int position) => hex.update(position);

        /// <summary>
        /// Passes the bitness value on unchanged.
        /// </summary>
        public void bitness(int b) => hex.bitness(b);
    }
}
