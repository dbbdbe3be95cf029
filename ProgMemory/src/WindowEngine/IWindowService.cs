/*
 * Lets view-model code show another view model either as a window or as a dialog.
 */
using Common.MVVM.ViewModels;

namespace ProgMemory.WindowEngine
{
    public interface IWindowService
    {
        void ShowWindow(BaseVM wndvm);
        void ShowDialog(BaseVM dlgvm);
    }
}
