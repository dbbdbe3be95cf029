/*
 * Backs a message box or a yes/no question: the title and text are set once in the constructor,
 * and NeedNo, which raises notify when set, tells the view whether to offer a No choice. Each
 * command reports the answer through ResultEvent, true for OK and false for No, and only then
 * raises onClose with this instance.
 */
using Common.MVVM.ViewModels;
using System;

namespace ProgMemory.Common.MVVM.ViewModels
{
    /// <summary>
    /// Сообщение пользователю; с NeedNo - вопрос с ответом да/нет
    /// </summary>
    public class msgVM : BaseVM
    {
        private bool needNo;

        public string Title { get; }
        public string Message { get; }
        public bool NeedNo { get { return needNo; } set { needNo = value; notify("NeedNo"); } }

        public event Action<bool> ResultEvent;

        public ButtonClickCommand okCmd { get; }
        public ButtonClickCommand noCmd { get; }

        public msgVM(string title, string message) : this(title, message, false) { }

        public msgVM(string title, string message, bool needNo)
        {
            Title = title;
            Message = message;
            NeedNo = needNo;

            okCmd = new ButtonClickCommand(() =>
            {
                ResultEvent?.Invoke(true);
                onClose?.Invoke(this);
            });
            noCmd = new ButtonClickCommand(() =>
            {
                ResultEvent?.Invoke(false);
                onClose?.Invoke(this);
            });
        }
    }
}
