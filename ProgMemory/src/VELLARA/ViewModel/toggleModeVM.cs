/*
 * Two-button prompt model: each command reports its choice through ResultEvent, true for enable
 * and false for disable, then closes the view through onClose.
 */
using Common.MVVM.ViewModels;
using System;

namespace ProgMemory.VELLARA.ViewModel;

public class toggleModeVM : BaseVM
{
    public string Title { get; }

    public string Message { get; }

    public ButtonClickCommand enableCmd { get; }

    public ButtonClickCommand disableCmd { get; }

    public event Action<bool> ResultEvent;
    public toggleModeVM(string title, string message)
    {
        Title = title;
        Message = message;

        enableCmd = new ButtonClickCommand(() =>
        {
            // The result is raised before onClose, so subscribers handle the choice while the view
            // is still open.
            ResultEvent?.Invoke(true);
            onClose?.Invoke(this);
        });

        disableCmd = new ButtonClickCommand(() =>
        {
            ResultEvent?.Invoke(false);
            onClose?.Invoke(this);
        });
    }
}
