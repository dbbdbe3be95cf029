namespace ProgMemory.Common.MVVM.Views
{
    /// <summary>
    /// Окно с hex-редактором (WindowService передаёт ему запросы модели представления)
    /// </summary>
    public interface IHexEditorView
    {
        /// <summary>
        /// Returns the bytes currently held by the editor.
        /// </summary>
        byte[] getBytes();
        void update(int position);
        void bitness(int b);
    }
}
