/*
 * Holds the bound stream and selection of a hex editor, raising notify with the property name on
 * each set, and offers open and save commands. Open reads the whole file picked in a dialog and
 * passes its bytes, its size in whole KiB (1500 bytes give 1) and its path to onFileLoaded; a
 * cancelled dialog does nothing. Save only raises onFileSave, so the listeners do the writing.
 */
using Common.MVVM.ViewModels;
using Microsoft.Win32;
using System;
using System.IO;

namespace ProgMemory.Common.MVVM.ViewModels
{
    /// <summary>
    /// Данные hex-редактора, открытие и сохранение файла
    /// </summary>
    public class hexVM : BaseVM
    {
        private MemoryStream stream;
        private int selection;

        public MemoryStream Stream { get { return stream; } set { stream = value; notify("Stream"); } }
        public int Selection { get { return selection; } set { selection = value; notify("Selection"); } }

        public event Action<byte[], int, string> onFileLoaded;
        public event Action onFileSave;

        public ButtonClickCommand openCmd { get; }
        public ButtonClickCommand saveCmd { get; }

        public hexVM()
        {
            openCmd = new ButtonClickCommand(() =>
            {
                var dialog = new OpenFileDialog { Filter = "Двоичный файл (*.bin)|*.bin|Все файлы (*.*)|*.*" };
                if (dialog.ShowDialog() == true)
                {
                    byte[] data = File.ReadAllBytes(dialog.FileName);
                    onFileLoaded?.Invoke(data, data.Length / 1024, dialog.FileName);
                }
            });
            saveCmd = new ButtonClickCommand(() => onFileSave?.Invoke());
        }
    }
}
