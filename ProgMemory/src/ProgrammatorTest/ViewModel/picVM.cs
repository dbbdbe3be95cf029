/*
 * The close command raises onClose with this view model, which WindowService handles by closing
 * the window bound to it.
 */
using Common.MVVM.ViewModels;

namespace ProgMemory.ProgrammatorTest.ViewModel
{
    public class picVM : BaseVM
    {
        public ButtonClickCommand closeCmd { get; }

        public picVM() {
            closeCmd = new ButtonClickCommand(() => onClose?.Invoke(this));
        }
    }
}
