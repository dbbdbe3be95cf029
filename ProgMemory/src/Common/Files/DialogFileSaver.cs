/*
 * Asks the user for a target file in a save dialog (.bin or any file) and writes the bytes there;
 * a cancelled dialog writes nothing.
 */
using Microsoft.Win32;
using System.IO;

namespace ProgMemory.Common.Files
{
    /// <summary>
    /// Сохранение данных в файл, выбранный в диалоге
    /// </summary>
    public class DialogFileSaver : IFileSaver
    {
        public void Save(byte[] data)
        {
            var dialog = new SaveFileDialog { Filter = "Двоичный файл (*.bin)|*.bin|Все файлы (*.*)|*.*" };
            if (dialog.ShowDialog() == true)
            {
                File.WriteAllBytes(dialog.FileName, data);
            }
        }
    }
}
