/*
 * Provides a test screen that opens a 5576RT1 programmator and offers a power-on button, a close
 * button and three toggle buttons. Each toggle runs an endless background loop that powers on and
 * repeats one programmator read. All three loops share one cancellation source, so starting any
 * loop first cancels whichever loop is running. Each loop's button text follows its running state,
 * and errors are shown in a message box.
 */
using Common.MVVM.ViewModels;
using ProgMemory.Common.USB;
using ProgMemory.SOLDAREN.Model.Hardware;
using ProgMemory.SOLDAREN.Model.IC;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ProgMemory.SOLDAREN.ViewModel
{
    public class testVM : BaseVM, IUsbListener
    {
        /// <summary>
        /// The programmator is created with a null argument and opened in the constructor. It is
        /// reopened whenever the USB device set changes.
        /// </summary>
        public IProgrammator programmator { get; }

        /// <summary>
        /// This is built over the same programmator, with a null logger.
        /// </summary>
        public IC ic;

        /// <summary>
        /// Each flag records whether its loop was last started by its button. It is flipped at the
        /// end of every click on that button.
        /// </summary>
        bool isloop1 { get; set; } = false;
        private string _loop1text = "Запустить цикл 1";
        public string loop1text
        {
            get => _loop1text;
            set
            {
                _loop1text = value;
                notify(nameof(loop1text));
            }
        }
        bool isloop2 { get; set; } = false;
        private string _loop2text = "Запустить цикл 2";
        public string loop2text
        {
            get => _loop2text;
            set
            {
                _loop2text = value;
                notify(nameof(loop2text));
            }
        }
        bool isloop3 { get; set; } = false;
        private string _loop3text = "Запустить цикл 3";
        public string loop3text
        {
            get => _loop3text;
            set
            {
                _loop3text = value;
                notify(nameof(loop3text));
            }
        }


        /// <summary>
        /// This source is shared by all three loops and by close. Each loop captures its own token,
        /// so replacing cts later does not affect the loops already running.
        /// </summary>
        CancellationTokenSource cts;

        public ButtonClickCommand powerOn { get; }
        public ButtonClickCommand loop1 { get; }
        public ButtonClickCommand loop2 { get; }
        public ButtonClickCommand loop3 { get; }
        public ButtonClickCommand close { get; }

        public testVM()
        {
            programmator = new Programmator5576RT1(null);
            ic = new _5576RT1(programmator, null);

            programmator.Open();

            close = new ButtonClickCommand(() =>
            {
                // Any running loop is cancelled first. Errors from powering off are ignored, so
                // the close callback always runs.
                cts?.Cancel();
                try
                {
                    programmator.Power_OFF();
                }
                catch (System.Exception) { }
                this.onClose?.Invoke(this);
            });
            powerOn = new ButtonClickCommand(() =>
            {
                try
                {
                    programmator.Power_ON();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка включения питания ({ex.Message})", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            loop1 = new ButtonClickCommand(() =>
            {
                // Cancelling first stops whichever loop is running. That loop's cancellation
                // handler then powers off and resets its own button text.
                cts?.Cancel();
                isloop2 = isloop3 = false;
                if (!isloop1)
                {
                    loop1text = "Остановить цикл 1";
                    // A fresh source is created for each start. The token is copied to a local
                    // before the task starts, so the task keeps watching the source it was started
                    // with.
                    cts = new CancellationTokenSource();
                    var token = cts.Token;
                    Task.Run(() =>
                    {
                        try
                        {
                            while (true)
                            {
                                // Cancellation is only seen between iterations, so the loop stops
                                // after the current ReadMemory returns.
                                token.ThrowIfCancellationRequested();
                                programmator.Power_ON();
                                programmator.ReadMemory(0x18000);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // After cancellation, the handler powers off and restores the start
                            // text. It does not change isloop1, because the click that cancelled
                            // has already flipped it.
                            programmator.Power_OFF();
                            loop1text = "Запустить цикл 1";
                        }
                        catch (Exception ex)
                        {
                            // Any other error stops the loop. The flag is reset here because no
                            // click flipped it.
                            MessageBox.Show($"Ошибка ({ex.Message})", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            loop1text = "Запустить цикл 1";
                            isloop1 = false;
                        }
                    });
                }
                else
                {
                    cts?.Cancel();
                }
                // The flag flips after the branch. A click that stops the loop therefore sets it
                // back to false.
                isloop1 = !isloop1;
            });
            loop2 = new ButtonClickCommand(() =>
            {
                // This follows the same toggle pattern as loop 1, but each iteration repeats
                // ReadTest at address 0.
                cts?.Cancel();
                isloop1 = isloop3 = false;
                if (!isloop2)
                {
                    loop2text = "Остановить цикл 2";
                    cts = new CancellationTokenSource();
                    var token = cts.Token;
                    Task.Run(() =>
                    {
                        try
                        {
                            while (true)
                            {
                                token.ThrowIfCancellationRequested();
                                programmator.Power_ON();
                                programmator.ReadTest(0);

                            }
                        }
                        catch (OperationCanceledException)
                        {
                            programmator.Power_OFF();
                            loop2text = "Запустить цикл 2";
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Ошибка ({ex.Message})", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            loop2text = "Запустить цикл 2";
                            isloop2 = false;
                        }
                    });
                }
                else
                {
                    cts?.Cancel();
                }
                isloop2 = !isloop2;
            });
            loop3 = new ButtonClickCommand(() =>
            {
                // This follows the same toggle pattern as loop 1, but each iteration repeats
                // ReadTestString at address 0.
                cts?.Cancel();
                isloop1 = isloop2 = false;
                if (!isloop3)
                {
                    loop3text = "Остановить цикл 3";
                    cts = new CancellationTokenSource();
                    var token = cts.Token;
                    Task.Run(() =>
                    {
                        try
                        {
                            while (true)
                            {
                                token.ThrowIfCancellationRequested();
                                programmator.Power_ON();
                                programmator.ReadTestString(0);

                            }
                        }
                        catch (OperationCanceledException)
                        {
                            programmator.Power_OFF();
                            loop3text = "Запустить цикл 3";
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Ошибка ({ex.Message})", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            loop3text = "Запустить цикл 3";
                            isloop3 = false;
                        }
                    });
                }
                else
                {
                    cts?.Cancel();
                }
                isloop3 = !isloop3;
            });
        }

        public void onUsbDeviceChanged()
        {
            // The programmator is reopened on every device change, and no other action is taken.
            programmator.Open();
        }
    }


}
