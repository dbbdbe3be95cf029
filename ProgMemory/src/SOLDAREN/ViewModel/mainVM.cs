/*
 * Manages a hex buffer for one or more chip images and drives read, write (program) and verify
 * operations through a programmer object. The buffer is split into slices of (int)ic.MemorySize
 * bytes, and ICNumber picks the slice. Read copies chip data into that slice. Write and verify
 * take the slice from the buffer. Before reading or programming, each command checks the revision
 * and status results and refuses unsafe states through dialogs. File loading, memory-size changes
 * and USB events rebuild the buffer, the chip list or the connection.
 */
using Common.MVVM.ViewModels;
using lib_logger;
using ProgMemory.Common.Files;
using ProgMemory.Common.MVVM.ViewModels;
using ProgMemory.Common.USB;
using ProgMemory.SOLDAREN.Model.Hardware;
using ProgMemory.SOLDAREN.Model.IC;
using ProgMemory.WindowEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using static ProgMemory.Common.MVVM.ViewModels.IHexEditorVM;

namespace ProgMemory.SOLDAREN.ViewModel
{
    public class mainVM : BaseVM, IUsbListener, IHexEditorVM
    {
        private ILog log;
        private IC _ic;
        private hexVM h;
        private listLogVM l;

        //indeterminate progress bar
        private float p;
        /// <summary>
        /// One label per chip-sized slice of the buffer; its count decides CanSelectIC.
        /// </summary>
        private List<string> icNumbers;

        /// <summary>
        /// Default tuning values, passed to ic.write as its third argument (tune_reg) and second
        /// argument (tune_time).
        /// </summary>
        private byte _tune_reg = 18;
        private byte _tune_time = 20;


        private int icNumber;
        private int memorySizeIndex;
        /// <summary>
        /// A null value becomes an empty array. Because the value is normalized to the current
        /// buffer length, assigning data never changes the buffer size while a non-empty buffer
        /// exists.
        /// </summary>
        public MemoryStream Stream { get { return hex.Stream; } set { hex.Stream = new System.IO.MemoryStream(NormalizeToCurrentSize(value != null ? value.ToArray() : new byte[0])); } }

        private byte[] NormalizeToCurrentSize(byte[] data)
        {
            // Takes the target length from the buffer before it is replaced; a missing stream
            // counts as 0.
            int size = (int)(hex.Stream?.Length ?? 0);
            // With no current size, or an exact length match, the incoming array is kept as is.
            if (size <= 0 || data.Length == size)
            {
                return data;
            }

            byte[] normalized = new byte[size];
            for (int i = 0; i < normalized.Length; i++)
            {
                normalized[i] = 0;
            }

            // Shorter input is zero-padded and longer input is truncated: 600 bytes into a
            // 1000-byte buffer leave bytes 600–999 as zero, and 1500 bytes keep only the first
            // 1000.
            System.Array.Copy(data, normalized, Math.Min(data.Length, normalized.Length));
            return normalized;
        }

        public IProgrammator programmator { get; }

        public IC ic { get { return _ic; } set { _ic = value; notify("ic"); } }

        public hexVM hex { get { return h; } set { h = value; notify("hex"); } }
        public listLogVM logvm { get { return l; } set { l = value; notify("logvm"); } }

        // indeterminate progress
        public float percentage { get { return p; } set { p = value; notify("percentage"); } }

        public List<string> ICNumbers { get { return icNumbers; } set { icNumbers = value; notify("ICNumbers"); notify("CanSelectIC"); } }

        /// <summary>
        /// False when the list is null or has one entry, so a single-slice buffer disables chip
        /// selection.
        /// </summary>
        public bool CanSelectIC { get { return icNumbers?.Count > 1; } }

        /// <summary>
        /// Setting this moves the hex selection to the slice start before notifying, so bound views
        /// see the new position together with the new index.
        /// </summary>
        public int ICNumber { get { return icNumber; } set { icNumber = value; goToStartIC(icNumber); notify("ICNumber"); } }

        public byte tune_reg { get { return _tune_reg; } set { _tune_reg = value; notify("tune_reg"); } }

        public byte tune_time { get { return _tune_time; } set { _tune_time = value; notify("tune_time"); } }




        /// <summary>
        /// Reports handled by MainVM_ProgressChanged must carry a boxed float, since the handler
        /// unboxes with a direct cast.
        /// </summary>
        public IProgress<object> progress { get; }


        public int MemorySizeIndex
        {
            get => memorySizeIndex;
            set
            {
                memorySizeIndex = value;

                // Indices other than 0 and 1 leave ic.MemorySize unchanged, but the buffer and
                // chip list below are still rebuilt.
                switch (memorySizeIndex)
                {
                    case 0:
                        ic.MemorySize = MemorySize._768K;
                        break;
                    case 1:
                        ic.MemorySize = MemorySize._1М;
                        break;
                    default:
                        break;
                }

                // Replaces the buffer with a single zero-filled chip image, which discards any
                // loaded or read data. The chip list then has one entry, and the selection is
                // reset to slice 0.
                initScreenData((int)ic.MemorySize);
                initICNumber((int)ic.MemorySize);
                ICNumber = 0;

                notify("MemorySizeIndex");
            }
        }
        #region "command's"
        public ButtonClickCommand closeCmd { get; }
        public ButtonClickCommand writeCmd { get; }
        public ButtonClickCommand verifyCmd { get; }
        public ButtonClickCommand readCmd { get; }
        public ButtonClickCommand eraseCmd { get; }
        public ButtonClickCommand stopCmd { get; }
        public ButtonClickCommand logCmd { get; }
        public ButtonClickCommand testClrCmd { get; }
        #endregion

        public mainVM(bool needdbg)
        {
            // Progress<T> captures the synchronization context current at construction, so its
            // handler runs there, not on the reporting thread.
            progress = new Progress<object>();
            ((Progress<object>)progress).ProgressChanged += MainVM_ProgressChanged;

            hex = new hexVM();
            hex.onFileLoaded += Hex_onFileLoaded;
            hex.onFileSave += Hex_onSave;
            logvm = new listLogVM();

            // The logger writes into logvm, so logvm must exist first. The programmer and ic both
            // receive this log, so they are created after it.
            log = Logger.getInstance(logvm);
            log.showDbg = needdbg;
            programmator = new Programmator5576RT1(log);
            // ic must be assigned before initICNumber and initScreenData, because both use
            // ic.MemorySize.
            ic = new _5576RT1(programmator, log);
            initICNumber((int)ic.MemorySize);
            // The connection is opened once here and reopened on every USB change notification.
            programmator.Open();

            closeCmd = new ButtonClickCommand(() =>
            {
                onClose?.Invoke(this);
            });

            readCmd = new ButtonClickCommand(async () =>
            {
                log.info("Чтение...");
                try
                {
                    // Item1 false stops with "chip not detected". Item2 false stops with "wrong
                    // memory size set". Both return before anything touches the buffer.
                    var tmpICRevision = ic.checkRevision();
                    if (!tmpICRevision.Item1)
                    {
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", "Микросхема не определена!"));
                        return;
                    }

                    if (!tmpICRevision.Item2)
                    {
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", "Задан неверный размер памяти микросхемы!"));
                        return;
                    }

                    // Read is refused for two status combinations: Item1 true with Item2 false.
                    // Item3 then only selects which message is shown, abnormal or failed
                    // programming versus operator interruption.
                    var res = ic.checkStatusBytes();

                    if (res.Item1 && !res.Item2 && !res.Item3)
                    {
                        string msg = "Программирование микросхемы было не штатно прервано или завершилось с ошибкой. Чтение не доступно. Повторите программирование.";
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", msg));
                        log.err(msg);
                        return;
                    }
                    else if (res.Item1 && !res.Item2 && res.Item3)
                    {
                        string msg = "Программирование микросхемы было прервано оператором. Чтение не доступно. Продолжите программирование.";
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", msg));
                        log.err(msg);
                        return;
                    }

                    var tmp = hex.Stream.ToArray();
                    // Byte offset of the selected slice, e.g. ICNumber 2 with a 1000-byte size
                    // gives 2000.
                    int start = ICNumber * (int)ic.MemorySize;
                    var data = await ic.read();

                    // Grows the buffer when the slice lies past its end, e.g. a 1000-byte buffer
                    // with start 1000 and 1000 read bytes becomes 2000 bytes, and the copied part
                    // keeps the old content.
                    if ((start + data.Length) > tmp.Length)
                    {
                        byte[] newtmp = new byte[start + data.Length];
                        Array.Copy(tmp, newtmp, tmp.Length);
                        tmp = newtmp;
                    }

                    Array.Copy(data, 0, tmp, start, data.Length);
                    // Assigns hex.Stream directly, not Stream, so the grown length survives
                    // instead of being normalized back.
                    hex.Stream = new MemoryStream(tmp);

                    // Re-selects the slice start so the view shows the freshly read data.
                    goToStartIC(ICNumber);
                    WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Чтение завершено"));
                    log.ok("Чтение завершено");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, e.g. from stopCmd, is reported separately from other failures;
                    // the buffer stays unchanged in both cases.
                    string msg = "Чтение прервано оператором";
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", msg));
                    log.err(msg);
                }
                catch (Exception e)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                    log.err("Чтение не завершено: " + e.Message);
                }
            });

            writeCmd = new ButtonClickCommand(async () =>
            {
                log.info("Программирование...");
                try
                {
                    var tmpICRevision = ic.checkRevision();
                    if (!tmpICRevision.Item1)
                    {
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", "Микросхема не определена!"));
                        return;
                    }
                    if (!tmpICRevision.Item2)
                    {
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", "Задан неверный размер памяти микросхемы!"));
                        return;
                    }

                    var status = ic.checkStatusBytes();

                    // Only the "interrupted by operator" status asks for confirmation. Every other
                    // status that passes the revision check programs at once through the else
                    // branch.
                    if ((status.Item1 && !status.Item2) && status.Item3)
                    {
                        msgVM msgvm = new msgVM("Предупреждение!", "Операция программирования была прервана оператором. Продолжить?");
                        msgvm.NeedNo = true;
                        // The handler runs after the dialog answers, outside the outer try, so it
                        // needs its own cancellation and error handling. A "No" answer does
                        // nothing.
                        msgvm.ResultEvent += async res =>
                        {
                            if (res)
                            {
                                try
                                {
                                    // Raised just before the buffer is snapshotted, so subscribers
                                    // act before the data is taken.
                                    onDataRequest?.Invoke();
                                    byte[] tmp = hex.Stream.ToArray();
                                    int start = ICNumber * (int)ic.MemorySize;
                                    var data = new byte[(int)ic.MemorySize];
                                    // If the buffer is shorter than start plus one chip size,
                                    // Array.Copy throws, and the catch shows this as an error
                                    // dialog.
                                    Array.Copy(tmp, start, data, 0, data.Length);
                                    // Arguments go in the order data, tune_time, tune_reg.
                                    await ic.write(data, tune_time, tune_reg);
                                    WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Программирование завершено"));
                                    log.ok("Программирование завершено");
                                }
                                catch (OperationCanceledException)
                                {
                                    string msg = "Программирование прервано оператором";
                                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", msg));
                                    log.err(msg);
                                }
                                catch (Exception e)
                                {
                                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                                    if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message))
                                    {
                                        log.err(e.InnerException.Message);
                                    }
                                    log.err("Программирование не завершено");
                                }
                            }
                        };
                        WindowService.getInstance().ShowDialog(msgvm);
                        // Returning here skips the completion dialog at the end of the command;
                        // the handler shows its own on success.
                        return;
                    }
                    else
                    {
                        // Same snapshot-and-write sequence as the confirmed path; success falls
                        // through to the completion dialog after the try.
                        onDataRequest?.Invoke();
                        byte[] tmp = hex.Stream.ToArray();
                        int start = ICNumber * (int)ic.MemorySize;
                        var data = new byte[(int)ic.MemorySize];
                        Array.Copy(tmp, start, data, 0, data.Length);
                        await ic.write(data, tune_time, tune_reg);
                    }
                }
                catch (OperationCanceledException)
                {
                    // These catches return, so the completion dialog after the try appears only
                    // when the write finished without an exception.
                    string msg = "Программирование прервано оператором";
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", msg));
                    log.err(msg);
                    return;
                }
                catch (Exception e)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                    if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message))
                    {
                        log.err(e.InnerException.Message);
                    }
                    log.err("Программирование не завершено");
                    return;
                }
                WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Программирование завершено"));
                log.ok("Программирование завершено");
            });

            verifyCmd = new ButtonClickCommand(async () =>
            {
                // Stays false on any exception. The caught error then shows its own dialog,
                // followed by the "comparison failed" dialog. The early returns for revision or
                // status skip both final dialogs.
                bool res = false;
                try
                {
                    log.info("Чтение со сравнением...");
                    var tmpICRevision = ic.checkRevision();
                    if (!tmpICRevision.Item1)
                    {
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", "Микросхема не определена!"));
                        return;
                    }
                    if (!tmpICRevision.Item2)
                    {
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", "Задан неверный размер памяти микросхемы!"));
                        return;
                    }

                    var tmpStatusByte = ic.checkStatusBytes();

                    if (tmpStatusByte.Item1 && !tmpStatusByte.Item2 && !tmpStatusByte.Item3)
                    {
                        string msg = "Программирование микросхемы было не штатно прервано или завершилось с ошибкой. Чтение не доступно. Повторите программирование.";
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", msg));
                        log.err(msg);
                        return;
                    }
                    else if (tmpStatusByte.Item1 && !tmpStatusByte.Item2 && tmpStatusByte.Item3)
                    {
                        string msg = "Программирование микросхемы было прервано оператором. Чтение не доступно. Продолжите программирование.";
                        WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", msg));
                        log.err(msg);
                        return;
                    }
                    // Subscribers get the data request first, then the view moves to the slice
                    // start, and only then is the expected data snapshotted.
                    onDataRequest?.Invoke();
                    goToStartIC(ICNumber);
                    byte[] tmp = hex.Stream.ToArray();
                    int start = ICNumber * (int)ic.MemorySize;

                    var data = await ic.verify();  // async чтение из ИС

                    // сравнение и вывод сообщений в log
                    int resCount = 0;

                    // All mismatches are counted, but only the first 10 are logged, so a fully
                    // wrong chip does not flood the log.
                    for (int i = 0; i < data.Length; i++)
                    {
                        byte tmpByte = tmp[start + i];
                        byte readByte = data[i];

                        if (readByte != tmpByte)
                        {
                            resCount++;

                            if (resCount <= 10)
                            {
                                // Example: read 0xFF where the buffer holds 0x00 at slice 1,
                                // offset 5, size 1000, logs address 0x000003ED.
                                string msg = "Ошибка сравнения 0x" + readByte.ToString("X2") + " вместо 0x" + tmpByte.ToString("X2") +
                                        " по адресу 0x" + (start + i).ToString("X8") + "\n";
                                log.err(msg);
                            }
                        }
                    }
                    res = resCount == 0;
                }
                catch (Exception e)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                }

                // Any mismatch or exception ends here with the failure dialog.
                if (res)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Сравнение прошло успешно."));
                    log.ok("Чтение со сравнением завершено успешно");
                }
                else
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Сравнение не пройдено. Смотри лог."));
                    log.err("Чтение со сравнением завершено с ошибками");
                }
            });

            testClrCmd = new ButtonClickCommand(async () =>
            {
            });

            stopCmd = new ButtonClickCommand(() =>
            {
                // Stops through ic; a running read, write or verify can then end by the
                // cancellation path in its command.
                ic?.stop();
            });
            logCmd = new ButtonClickCommand(() =>
            {

            });

            initScreenData((int)ic.MemorySize);
            logCmd.Execute(null);
        }

        private void Hex_onSave()
        {
            // The whole buffer is saved, every slice included, after subscribers get the data
            // request.
            onDataRequest?.Invoke();
            IFileSaver saver = new DialogFileSaver();
            var data = hex.Stream.ToArray();
            saver.Save(data);

        }

        private void init()
        {
            var data = new byte[(int)ic.MemorySize];
            for (int i = 0; i < data.Length; ++i)
            {
                data[i] = 0;
            }
            hex.Stream = new System.IO.MemoryStream(data);
        }

        private void initScreenData(int size)
        {
            // Sizes the buffer to exactly size bytes of zeros, replacing the previous stream and
            // its content.
            var data = new byte[size];
            for (int i = 0; i < data.Length; ++i)
            {
                data[i] = 0;
            }
            hex.Stream = new System.IO.MemoryStream(data);
            // Integer division reports whole kilobytes, e.g. 1500 bytes logs 1.
            log?.infi("Загружено " + (data.Length / 1024) + " кбайт");
        }

        /// <summary>
        /// Увеличить размер массива или уменьшить до Number*ICsize
        /// </summary>
        /// <param name="data"></param>
        private void updateMapToICNumber(byte[] data)
        {
            // Rounds the length up to a whole number of chips, e.g. a 2500-byte file with a
            // 1000-byte size gives 3000. The tail is zero-filled.
            int size = (int)Math.Ceiling((double)data.Length / (int)ic.MemorySize) * (int)ic.MemorySize;

            byte[] newdata = new byte[size];

            Array.Copy(data, newdata, data.Length);

            hex.Stream = new MemoryStream(newdata);
        }

        /// <summary>
        /// заполнить поле с выбором количества ИС
        /// </summary>
        /// <param name="size"></param>
        private void initICNumber(int size)
        {
            // Chip count rounds up, so a partial last slice still gets its own entry; 2500 bytes
            // with a 1000-byte size gives 3 labels.
            int n = (int)Math.Ceiling((double)size / (int)ic.MemorySize);
            List<string> data = new List<string>();
            for (int i = 0; i < n; ++i)
            {
                data.Add(string.Format("Микросхема {0}", i + 1));
            }
            ICNumbers = data;
        }

        private void goToStartIC(int number)
        {
            // Slice start in bytes, e.g. number 3 with a 1000-byte size selects 3000, which is
            // also sent to onUpdatePosition.
            int pos = number * (int)ic.MemorySize;
            hex.Selection = pos;
            onUpdatePosition?.Invoke(pos);
        }
        //====================================================================================================================
        // IUsbListener 
        public void onUsbDeviceChanged()
        {
            // Reopens the connection on every device change, whichever device changed.
            programmator.Open();
        }

        //indeterminate progress bar
        private void MainVM_ProgressChanged(object sender, object e)
        {
            // A report value that is not a boxed float throws InvalidCastException here.
            percentage = (float)e;
        }

        //====================================================================================================================

        public event Action<int> onUpdatePosition;
        /// <summary>
        /// Raised by save, write and verify right before they read hex.Stream.
        /// </summary>
        public event Action onDataRequest;

        private void Hex_onFileLoaded(byte[] file, int l, string s)
        {
            // Padding runs first, so the buffer already holds whole chip slices when the chip list
            // is rebuilt from the file length. ICNumber keeps its previous value.
            updateMapToICNumber(file);
            initICNumber(file.Length);
            if (!s.Equals(""))
            {
                log.info("Открыт файл " + s);
            }
            log.info($"Загружено {l} кбайт");
        }

        public event Action<int> onBitnessChanges;
    }
}
