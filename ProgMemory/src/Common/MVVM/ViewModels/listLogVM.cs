/*
 * Log sink that receives ILogPrinter.print calls and turns each one into a coloured, time-stamped
 * logItem appended to an observable list bound by the UI. It also offers menu commands to copy one
 * entry, copy all entries and clear the list. All access to the list goes through lockObj, which
 * is also registered with WPF collection synchronization, so print may be called from background
 * threads.
 */
using lib_logger;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Common.MVVM.ViewModels
{
    public class listLogVM : BaseVM, ILogPrinter
    {
        private ObservableCollection<logItem> messages;
        private logItem selected;

        public ObservableCollection<logItem> Messages { get { return messages; } set { messages = value; notify(); } }
        public logItem Selected { get { return selected; } set { selected = value; notify(); } }

        public ICommand copyCommand { get; }
        public ICommand copyAllCommand { get; }
        public ICommand clearCommand { get; }

        private object lockObj = new object();
        public listLogVM()
        {
            // Copies nothing when no entry is selected.
            copyCommand = new MenuCommand(() => { if (Selected != null) Clipboard.SetText(Selected.Text); });
            copyAllCommand = new MenuCommand(() =>
            {
                StringBuilder sb = new StringBuilder();
                // Text is gathered under the lock so a concurrent print cannot change the list
                // mid-enumeration; the clipboard is set after the lock is released.
                lock (lockObj)
                    foreach (logItem item in Messages)
                    {
                        sb.AppendLine(item.Text);
                    }
                Clipboard.SetText(sb.ToString());
            }
            );
            clearCommand = new MenuCommand(() => clear());

            Messages = new ObservableCollection<logItem>();
            // Registers lockObj so that WPF takes the same lock whenever it reads this collection
            // instance.
            BindingOperations.EnableCollectionSynchronization(Messages, lockObj);
        }

        public void clear()
        {
            lock (lockObj) Messages.Clear();
        }

        public void print(string text, direction dir, type type)
        {
            // Black is the default, so any type value the switch does not list is shown in black.
            Brush color = Brushes.Black;
            switch (type)
            {
                case type.dbg:
                    color = Brushes.Gray;
                    break;
                case type.ok:
                    color = Brushes.Green;
                    break;
                case type.inf:
                    color = Brushes.Black;
                    break;
                case type.err:
                    color = Brushes.Red;
                    break;
                case type.warn:
                    color = Brushes.DarkOrange;
                    break;
            }

            lock (lockObj) Messages.Add(new logItem(text, color));
        }
    }
}
