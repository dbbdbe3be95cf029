/*
 * One log line: at construction the text gets a local timestamp and a '> ' prefix, and it is kept
 * alongside its brush and a command that copies the stamped text.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;

namespace Common.MVVM.ViewModels
{
    public class logItem
    {
        public string Text { get; set; }

        public Brush Color { get; set; }

        public ICommand copyCommand { get; }

        public logItem(string text, Brush color)
        {
            Text = String.Format("{0}> {1}", DateTime.Now, text);
            Color = color;

            copyCommand = new MenuCommand(() => System.Windows.Clipboard.SetText(this.Text));
        }
    }
}
