using System;
using System.IO;

namespace ProgMemory.Common.MVVM.ViewModels
{
    /// <summary>
    /// Модель представления окна с hex-редактором (WindowService связывает её с IHexEditorView)
    /// </summary>
    public interface IHexEditorVM
    {
        /// <summary>
        /// The data shown in the editor, shared with WindowService.
        /// </summary>
        MemoryStream Stream { get; set; }

        event Action<int> onUpdatePosition;
        /// <summary>
        /// Lets the view model request the editor's current bytes.
        /// </summary>
        event Action onDataRequest;
        event Action<int> onBitnessChanges;
    }
}
