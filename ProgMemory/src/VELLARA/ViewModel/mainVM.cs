/*
 * Main-window view model of the memory programmer: it builds a hex buffer (hexVM), a log view, the
 * programmator connection and the ic chip object, then exposes button commands that run chip
 * operations asynchronously. The read, write, erase, verify, blank check, protection, QUAD and
 * AUTOBOOT commands share one pattern: return at once if _cts is set, create _cts, await the ic
 * call, report through notifyOk or notifyError, and in finally clear _cts and reset percentage.
 * stopCmd cancels whichever operation holds _cts. Buffers loaded from files or assigned through
 * Stream are padded or cut to the chip size by NormalizeToMemorySize.
 */
using Common.MVVM.ViewModels;
using lib_logger;
using ProgMemory.Common.Files;
using ProgMemory.Common.MVVM.ViewModels;
using ProgMemory.Common.USB;
using ProgMemory.VELLARA.Model;
using ProgMemory.VELLARA.Model.Hardware;
using ProgMemory.VELLARA.Model.IC;
using ProgMemory.WindowEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ProgMemory.VELLARA.ViewModel
{
    public class mainVM : BaseVM, IUsbListener, IHexEditorVM
    {
        private ILog _log;
        /// <summary>
        /// Doubles as the busy flag and the stop token: it is non-null while a chip operation runs,
        /// so other commands return early, and stopCmd cancels it; every operation clears it in its
        /// finally block.
        /// </summary>
        private CancellationTokenSource _cts;
        private IC _ic;
        private hexVM _hex;
        private listLogVM _logvm;
        private float _percentage;

        /// <summary>
        /// Reads return hex.Stream itself. A value assigned here is copied with ToArray and
        /// normalized, so the view receives a fresh buffer of exactly
        /// _NORRORIO2306FI.MEMORY_SIZE_BYTES, and a null value becomes an all-0xFF buffer.
        /// </summary>
        public MemoryStream Stream
        {
            get => hex.Stream;
            set => hex.Stream = new MemoryStream(NormalizeToMemorySize(value?.ToArray() ?? new byte[0]));
        }
        public IProgrammator programmator { get; }
        public IC ic
        {
            get => _ic;
            set { _ic = value; notify("ic"); }
        }
        public hexVM hex
        {
            get => _hex;
            set { _hex = value; notify("hex"); }
        }
        public listLogVM logvm
        {
            get => _logvm;
            set { _logvm = value; notify("logvm"); }
        }

        /// <summary>
        /// Bound progress value; it is set from the shared progress reporter during chip operations
        /// and reset to 0 when each one ends.
        /// </summary>
        public float percentage
        {
            get => _percentage;
            set { _percentage = value; notify("percentage"); }
        }

        public ButtonClickCommand closeCmd { get; }
        public ButtonClickCommand readCmd { get; }
        public ButtonClickCommand writeCmd { get; }
        public ButtonClickCommand eraseCmd { get; }
        public ButtonClickCommand verifyCmd { get; }
        public ButtonClickCommand blankCheckCmd { get; }
        public ButtonClickCommand stopCmd { get; }
        public ButtonClickCommand logCmd { get; }
        public ButtonClickCommand protectCmd { get; }
        public ButtonClickCommand quadCmd { get; }
        public ButtonClickCommand autobootCmd { get; }

        /// <summary>
        /// needDbg switches on debug-level log output. The logger is created before the
        /// programmator and ic so that their connect, disconnect and warning handlers have a log to
        /// write to.
        /// </summary>
        public mainVM(bool needDbg = false)
        {

            hex = new hexVM();
            hex.onFileLoaded += Hex_onFileLoaded;
            hex.onFileSave += Hex_onSave;
            logvm = new listLogVM();
            _log = Logger.getInstance(logvm);
            _log.showDbg = needDbg;

            programmator = new ProgrammatorNORRORIO2306();
            programmator.DeviceConnected += (s, e) => _log.ok("Программатор подключен");
            programmator.DeviceDisconnected += (s, e) => _log.err("Программатор отключен");
            // Opened once here; onUsbDeviceChanged calls Open again on every USB change
            // notification.
            programmator.Open();

            // The chip object carries out operations through the programmator; its warnings are
            // logged and shown as a popup via notifyWarn.
            ic = new _NORRORIO2306FI(programmator);
            ic.onWarning += (msg) => notifyWarn(msg);
            // One reporter is shared by all commands. Progress<int> posts each value to the
            // synchronization context captured here, so percentage is updated on the thread that
            // built the view model.
            var progressReporter = new Progress<int>(p => percentage = p);

            // Gives the hex view an initial chip-size buffer before any command is created.
            initScreenData();

            closeCmd = new ButtonClickCommand(() => onClose?.Invoke(this));

            readCmd = new ButtonClickCommand(async () =>
            {
                // Checked before the first await, so a second click while an operation runs
                // returns here without touching the running one.
                if (_cts != null) return;
                _log.infi("Чтение...");
                _cts = new CancellationTokenSource();
                try
                {
                    byte[] data = await ic.Read(progressReporter, _cts.Token);
                    // The read result goes into the view as returned, without
                    // NormalizeToMemorySize, and onUpdatePosition moves the view back to offset 0.
                    hex.Stream = new MemoryStream(data);
                    onUpdatePosition?.Invoke(0);
                    notifyOk("Чтение завершено");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from stopCmd lands here rather than in the generic handler
                    // because this catch comes first; it also covers TaskCanceledException, which
                    // derives from OperationCanceledException.
                    notifyError("Чтение прервано", "Прервано");
                }
                catch (Exception ex)
                {
                    notifyError(ex.Message, "Ошибка!");
                }
                finally
                {
                    // Runs on success, cancellation and error alike, freeing the busy flag and
                    // clearing the progress bar.
                    _cts = null;
                    percentage = 0;
                }
            });

            writeCmd = new ButtonClickCommand(async () =>
            {
                if (_cts != null) return;
                _log.infi("Программирование...");
                _cts = new CancellationTokenSource();
                try
                {
                    // Raised before the buffer is copied so that a subscriber can update
                    // hex.Stream first; ToArray then takes a snapshot that the write works from.
                    onDataRequest?.Invoke();
                    byte[] data = hex.Stream.ToArray();
                    await ic.Write(data, progressReporter, _cts.Token);
                    notifyOk("Программирование завершено");
                }
                catch (OperationCanceledException)
                {
                    notifyError("Программирование прервано", "Прервано");
                }
                catch (Exception ex)
                {
                    notifyError(ex.Message, "Ошибка!");
                }
                finally
                {
                    _cts = null;
                    percentage = 0;
                }
            });

            eraseCmd = new ButtonClickCommand(async () =>
            {
                if (_cts != null) return;
                _log.infi("Стирание...");
                _cts = new CancellationTokenSource();
                try
                {
                    await ic.Erase(progressReporter, _cts.Token);
                    notifyOk("Стирание завершено");
                }
                catch (OperationCanceledException)
                {
                    notifyError("Стирание прервано", "Прервано");
                }
                catch (Exception ex)
                {
                    notifyError(ex.Message, "Ошибка!");
                }
                finally
                {
                    _cts = null;
                    percentage = 0;
                }
            });

            verifyCmd = new ButtonClickCommand(async () =>
            {
                if (_cts != null) return;
                _log.infi("Верификация...");
                _cts = new CancellationTokenSource();
                try
                {
                    onDataRequest?.Invoke();
                    byte[] data = hex.Stream.ToArray();
                    // A false result produces no popup here. Only a thrown exception is reported,
                    // as a log entry plus a generic dialog.
                    bool ok = await ic.Verify(data, progressReporter, _cts.Token);
                    if (ok)
                        notifyOk("Верификация прошла успешно");
                }
                catch (OperationCanceledException)
                {
                    notifyError("Верификация прервана", "Прервано");
                }
                catch (Exception ex)
                {
                    _log.err(ex.Message);
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", "Смотри лог", false));
                }
                finally
                {
                    _cts = null;
                    percentage = 0;
                }
            });

            blankCheckCmd = new ButtonClickCommand(async () =>
            {
                if (_cts != null) return;
                _log.infi("Проверка на чистоту...");
                _cts = new CancellationTokenSource();
                try
                {
                    bool ok = await ic.BlankCheck(progressReporter, _cts.Token);
                    // The popup appears only on a true result and a false result stays silent
                    // here; exceptions are handled as in verify.
                    if (ok)notifyOk("МС чистая (все ячейки 0xFF)");
                }
                catch (OperationCanceledException)
                {
                    notifyError("Проверка прервана", "Прервано");
                }
                catch (Exception ex)
                {
                    _log.err(ex.Message);
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", "Смотри лог", false));
                }
                finally
                {
                    _cts = null;
                    percentage = 0;
                }
            });


            // Cancels the current token if there is one; the running command then ends in its
            // OperationCanceledException branch once the ic call observes the token.
            stopCmd = new ButtonClickCommand(() => _cts?.Cancel());
            logCmd = new ButtonClickCommand(() => {});

            protectCmd = new ButtonClickCommand(async () =>
            {
                // The dialog result is awaited through a TaskCompletionSource that ResultEvent
                // completes; TrySetResult ignores any later event once the task has a result.
                var tcs = new TaskCompletionSource<ProtectDialogResult>();
                protectVM dlg = new protectVM();
                dlg.ResultEvent += (r) => tcs.TrySetResult(r);
                WindowService.getInstance().ShowDialog(dlg);

                ProtectDialogResult result = await tcs.Task;
                // Null means the dialog was cancelled, so nothing is sent to the chip.
                if (result == null) return;

                // The busy check comes after the dialog, so if another operation started
                // meanwhile, the chosen action is dropped without a message.
                if (_cts != null) return;
                _cts = new CancellationTokenSource();
                try
                {
                    // Remove carries no option; Apply passes the selected option's Code byte to
                    // SetProtect and logs its Display text.
                    if (result.Action == ProtectAction.Remove)
                    {
                        _log.infi("Снятие защиты...");
                        await ic.Unprotect(_cts.Token);
                        notifyOk("Защита снята");
                    }
                    else
                    {
                        _log.infi($"Установка защиты: {result.Option.Display}...");
                        await ic.SetProtect(result.Option.Code, _cts.Token);
                        notifyOk("Защита установлена");
                    }
                }
                catch (OperationCanceledException)
                {
                    notifyError("Операция прервана", "Прервано");
                }
                catch (Exception ex)
                {
                    notifyError(ex.Message, "Ошибка!");
                }
                finally
                {
                    _cts = null;
                    percentage = 0;
                }
            });

            quadCmd = new ButtonClickCommand(async () =>
            {
                var tcs = new TaskCompletionSource<bool>();
                var dlg = new toggleModeVM("Режим QUAD SPI", "Включить или выключить режим Quad SPI?");
                dlg.ResultEvent += (r) => tcs.TrySetResult(r);
                WindowService.getInstance().ShowDialog(dlg);

                // The bool picks enable or disable; unlike protectCmd, there is no null result to
                // check here.
                bool enable = await tcs.Task;
                if (_cts != null) return;
                _cts = new CancellationTokenSource();
                try
                {
                    _log.infi(enable ? "Включение режима QUAD SPI..." : "Выключение режима QUAD SPI...");
                    await ic.SetQuadEnable(enable, _cts.Token);
                    string result = enable ? "Режим QUAD SPI включен" : "Режим QUAD SPI выключен";
                    notifyOk(result);
                }
                catch (OperationCanceledException)
                {
                    notifyError("Операция прервана", "Прервано");
                }
                catch (Exception ex)
                {
                    notifyError(ex.Message, "Ошибка!");
                }
                finally
                {
                    _cts = null;
                    percentage = 0;
                }
            });

            autobootCmd = new ButtonClickCommand(async () =>
            {
                var tcs = new TaskCompletionSource<bool>();
                var dlg = new toggleModeVM(
                    "Режим AUTOBOOT",
                    "Включить или выключить режим автоматической загрузки (AUTOBOOT)?");
                dlg.ResultEvent += (r) => tcs.TrySetResult(r);
                WindowService.getInstance().ShowDialog(dlg);

                bool enable = await tcs.Task;
                if (_cts != null) return;
                _cts = new CancellationTokenSource();
                try
                {
                    _log.infi(enable ? "Включение режима AUTOBOOT..." : "Выключение режима AUTOBOOT...");
                    await ic.SetAutoboot(enable, _cts.Token);
                    string result = enable ? "Режим AUTOBOOT включен" : "Режим AUTOBOOT выключен";
                    notifyOk(result);
                }
                catch (OperationCanceledException)
                {
                    notifyError("Операция прервана", "Прервано");
                }
                catch (Exception ex)
                {
                    notifyError(ex.Message, "Ошибка!");
                }
                finally
                {
                    _cts = null;
                    percentage = 0;
                }
            });

            logCmd.Execute(null);
        }

        /// <summary>
        /// onUpdatePosition asks the view to move to an offset; onDataRequest is raised just before
        /// hex.Stream is copied for write, verify and save.
        /// </summary>
        public event Action<int> onUpdatePosition;
        public event Action onDataRequest;
        public event Action<int> onBitnessChanges;

        /// <summary>
        /// Each notify method writes to the log at its own level and then shows a message dialog
        /// with the same text.
        /// </summary>
        public void notifyOk(string message)
        {
            _log.ok(message);
            showPopup("Сообщение", message);
        }

        public void notifyWarn(string message)
        {
            _log.warn(message);
            showPopup("Предупреждение", message);
        }
        public void notifyError(string message, string title = "Ошибка!")
        {
            _log.err(message);
            showPopup(title, message);
        }
        private void showPopup(string title, string message)
        {
            WindowService.getInstance().ShowDialog(new msgVM(title, message, false));
        }

        private void initScreenData()
        {
            // Chip-size buffer filled with 0xFF, the same fill NormalizeToMemorySize uses for
            // padding.
            var data = new byte[_NORRORIO2306FI.MEMORY_SIZE_BYTES];
            for (int i = 0; i < data.Length; i++)
                data[i] = 0xFF;
            hex.Stream = new MemoryStream(data);

            // Integer division by 1024 reports whole kilobytes; the bit count in the message is
            // fixed text, not computed.
            _log?.infi($"Загружено {data.Length / 1024} кбайт (64 Мбит)");
        }

        /// <summary>
        /// Reopens the programmator on any USB change without checking which device changed.
        /// </summary>
        public void onUsbDeviceChanged()
        {
            programmator.Open();
        }

        /// <summary>
        /// Raises onDataRequest before copying, as write and verify do, then hands the copied bytes
        /// to the save dialog.
        /// </summary>
        private void Hex_onSave()
        {
            onDataRequest?.Invoke();
            byte[] data = hex.Stream.ToArray();
            new DialogFileSaver().Save(data);
        }

        /// <summary>
        /// file is normalized to chip size; l is logged as a kilobyte count, and s is logged as the
        /// file name only when non-empty.
        /// </summary>
        private void Hex_onFileLoaded(byte[] file, int l, string s)
        {
            hex.Stream = new MemoryStream(NormalizeToMemorySize(file));
            if (!string.IsNullOrEmpty(s))_log?.info($"Открыт файл {s}");
            _log?.info($"Загружено {l} кбайт");
        }

        /// <summary>
        /// Returns the same array when it already has the chip size; otherwise it builds a new
        /// chip-size buffer of 0xFF and copies the head of data into it. Example: with a 1024-byte
        /// file, bytes 0–1023 come from the file and the rest stay 0xFF. A file longer than the
        /// chip is cut to MEMORY_SIZE_BYTES, and null gives an all-0xFF buffer.
        /// </summary>
        private static byte[] NormalizeToMemorySize(byte[] data)
        {
            if (data != null && data.Length == _NORRORIO2306FI.MEMORY_SIZE_BYTES)
                return data;
            byte[] normalized = new byte[_NORRORIO2306FI.MEMORY_SIZE_BYTES];
            for (int i = 0; i < normalized.Length; i++)
                normalized[i] = 0xFF;
            if (data != null)
                Array.Copy(data, normalized, Math.Min(data.Length, normalized.Length));
            return normalized;
        }
    }

}
