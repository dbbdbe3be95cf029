// Stand-in for the WPFHexaEditor hex editor control, which is not served here. It is not that package:
// it holds only what ProgMemory's main views use - show and edit the bytes of a stream, go to a position,
// group the bytes by the chosen bitness - written from those views.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WPFHexaEditor.Core
{
    public class HexEditor : UserControl
    {
        private const int BYTES_PER_LINE = 16;

        public static readonly DependencyProperty StreamProperty = DependencyProperty.Register(
            nameof(Stream), typeof(MemoryStream), typeof(HexEditor), new PropertyMetadata(null, (d, e) => ((HexEditor)d).load()));
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(long), typeof(HexEditor), new PropertyMetadata(0L, (d, e) => ((HexEditor)d).goTo()));
        public static readonly DependencyProperty BytesGroupProperty = DependencyProperty.Register(
            nameof(BytesGroup), typeof(int), typeof(HexEditor), new PropertyMetadata(1, (d, e) => ((HexEditor)d).refresh()));

        /// <summary>Данные для показа и правки</summary>
        public MemoryStream Stream { get => (MemoryStream)GetValue(StreamProperty); set => SetValue(StreamProperty, value); }
        /// <summary>Адрес, к которому перейти</summary>
        public long Position { get => (long)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        /// <summary>Сколько байт в группе: 1, 2 или 4</summary>
        public int BytesGroup { get => (int)GetValue(BytesGroupProperty); set => SetValue(BytesGroupProperty, value); }

        private byte[] data = new byte[0];
        private readonly ListBox lines = new ListBox { FontFamily = new FontFamily("Consolas") };
        private readonly TextBox edit = new TextBox { FontFamily = new FontFamily("Consolas") };

        public HexEditor()
        {
            VirtualizingPanel.SetIsVirtualizing(lines, true);
            lines.SelectionChanged += (s, e) => edit.Text = lines.SelectedIndex < 0 ? "" : bytesOf(lines.SelectedIndex);
            edit.KeyDown += onEditKey;
            var panel = new DockPanel();
            DockPanel.SetDock(edit, Dock.Bottom);
            panel.Children.Add(edit);
            panel.Children.Add(lines);
            Content = panel;
        }

        /// <summary>Все байты с учётом правки</summary>
        public byte[] GetAllBytes() => (byte[])data.Clone();

        public void SetPosition(long position)
        {
            Position = position;
            goTo();     // и тогда, когда адрес тот же, а вид прокручен
        }

        private void load()
        {
            data = Stream?.ToArray() ?? new byte[0];
            refresh();
        }

        private void refresh()
        {
            lines.ItemsSource = new Lines(this);
            goTo();
        }

        private void goTo()
        {
            int line = (int)(Position / BYTES_PER_LINE);
            if (line >= 0 && line < lines.Items.Count)
            {
                lines.SelectedIndex = line;
                lines.ScrollIntoView(lines.Items[line]);
            }
        }

        private string bytesOf(int line)
        {
            var sb = new StringBuilder();
            int group = Math.Max(1, BytesGroup);
            for (int i = line * BYTES_PER_LINE; i < Math.Min(data.Length, (line + 1) * BYTES_PER_LINE); i++)
            {
                sb.Append(data[i].ToString("X2"));
                if ((i + 1) % group == 0) sb.Append(' ');
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Each line shows only the address and the hex bytes; the WPFHexaEditor control also shows
        /// the bytes as text beside them.
        /// </summary>
        private string lineText(int line) => $"{line * BYTES_PER_LINE:X8}  {bytesOf(line)}";

        // Enter в строке правки записывает её байты в данные
        private void onEditKey(object sender, KeyEventArgs e)
        {
            // Here bytes are changed by retyping the selected line in a separate box and pressing
            // Enter, whereas the WPFHexaEditor control is edited by typing over the bytes in
            // place; pairs that are not hex are skipped.
            int line = lines.SelectedIndex;
            if (e.Key != Key.Enter || line < 0) return;
            string hex = edit.Text.Replace(" ", "");
            for (int i = 0; i + 1 < hex.Length && line * BYTES_PER_LINE + i / 2 < data.Length && i / 2 < BYTES_PER_LINE; i += 2)
            {
                if (byte.TryParse(hex.Substring(i, 2), NumberStyles.HexNumber, null, out byte b))
                    data[line * BYTES_PER_LINE + i / 2] = b;
            }
            lines.Items.Refresh();
            lines.SelectedIndex = line;
        }

        // строки показываются по мере прокрутки
        private class Lines : IList
        {
            private readonly HexEditor editor;
            public Lines(HexEditor editor) { this.editor = editor; }
            public int Count => (editor.data.Length + BYTES_PER_LINE - 1) / BYTES_PER_LINE;
            public object this[int index] { get => editor.lineText(index); set => throw new NotSupportedException(); }
            public bool IsFixedSize => true;
            public bool IsReadOnly => true;
            public bool IsSynchronized => false;
            public object SyncRoot => this;
            public int Add(object value) => throw new NotSupportedException();
            public void Clear() => throw new NotSupportedException();
            public bool Contains(object value) => IndexOf(value) >= 0;
            public int IndexOf(object value) => value is string s && s.Length >= 8 && int.TryParse(s.Substring(0, 8), NumberStyles.HexNumber, null, out int a) ? a / BYTES_PER_LINE : -1;
            public void Insert(int index, object value) => throw new NotSupportedException();
            public void Remove(object value) => throw new NotSupportedException();
            public void RemoveAt(int index) => throw new NotSupportedException();
            public void CopyTo(Array array, int index) { for (int i = 0; i < Count; i++) array.SetValue(this[i], index + i); }
            public IEnumerator GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        }
    }
}
