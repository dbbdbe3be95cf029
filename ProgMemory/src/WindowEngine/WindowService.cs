/*
 * A single shared service that creates, tracks and closes the application's windows from their
 * view models. ShowWindow picks a view by view-model type and reuses an open window of the same
 * type. It restores a window's saved position and size from a per-title file, and Window_Closing
 * writes them back. It also hooks the first window's message loop so USB arrival and removal reach
 * that window's view model. For editor view models it keeps the view and view model in wnd and mvm
 * and relays their position, data and bitness events to the view. Closing the first window closes
 * all others.
 */
using ProgMemory.Common.USB;
using Common.MVVM.ViewModels;
using ProgMemory.SOLDAREN.ViewModel;
using ProgMemory.ProgrammatorTest.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Interop;
using ProgMemory.Common.MVVM.ViewModels;
using ProgMemory.Common.MVVM.Views;



namespace ProgMemory.WindowEngine
{
    public class WindowService : IWindowService
    {
        /// <summary>
        /// Created lazily by getInstance on first use.
        /// </summary>
        private static WindowService instance;

        /// <summary>
        /// Windows in the order they were opened. Index 0 is treated as the main window by getMain,
        /// ShowDialog and WindowService_onClose. Entries are removed when a window's Closed event
        /// fires.
        /// </summary>
        private List<Window> windowList = new List<Window>();

        /// <summary>
        /// Set to the last editor view shown, so with several editor windows open the relay
        /// handlers act on the most recently opened one.
        /// </summary>
        private Common.MVVM.Views.IHexEditorView wnd;

        private Common.MVVM.ViewModels.IHexEditorVM mvm;

        private WindowService() { }

        /// <summary>
        /// Throws ArgumentOutOfRangeException when no window is open.
        /// </summary>
        private Window getMain()
        {
            return windowList[0];
        }

        private Window getWin(BaseVM vm)
        {
            // Compares with Equals against each DataContext and returns null when no window holds
            // vm.
            return windowList.FirstOrDefault(x => x.DataContext.Equals(vm));
        }

        public static WindowService getInstance()
        {
            if (instance == null)
            {
                instance = new WindowService();
            }
            return instance;
        }

        public void ShowWindow(BaseVM viewModel)
        {
            // Matched by view-model type, not by instance. A second view model of a type already
            // on screen only activates the existing window and is never bound.
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.DataContext?.GetType() == viewModel.GetType());

            if (window == null)
            {
                // Editor view models replace wnd and mvm and route their three events to the relay
                // handlers below; the test and dialog types get a fixed-size container with no
                // relay.
                if (viewModel is mainVM)
                {
                    var view = new SOLDAREN.View.mainWnd();
                    window = new Common.MVVM.Views.WindowContainer() { Content = view, Title = "Prog 5576RT1" };
                    wnd = view;
                    mvm = (IHexEditorVM)viewModel;
                    ((mainVM)viewModel).onUpdatePosition += WindowService_onUpdatePosition;
                    ((mainVM)viewModel).onDataRequest += WindowService_onDataRequest;
                    ((mainVM)viewModel).onBitnessChanges += WindowService_onBitnessChanges;
                }
                else if (viewModel is SOLDAREN.ViewModel.testVM)
                {
                    var view = new SOLDAREN.View.testWnd();
                    window = new Common.MVVM.Views.WindowContainerNoResize() { Content = view, Title = "Test 5576RT1" };
                }
                else if (viewModel is VELLARA.ViewModel.mainVM)
                {
                    var view = new VELLARA.View.mainWnd();
                    window = new Common.MVVM.Views.WindowContainer() { Content = view, Title = "Prog NORRORIO2306FI" };
                    wnd = view;
                    mvm = (VELLARA.ViewModel.mainVM)viewModel;
                    ((VELLARA.ViewModel.mainVM)viewModel).onUpdatePosition += WindowService_onUpdatePosition;
                    ((VELLARA.ViewModel.mainVM)viewModel).onDataRequest += WindowService_onDataRequest;
                    ((VELLARA.ViewModel.mainVM)viewModel).onBitnessChanges += WindowService_onBitnessChanges;
                }
                else if (viewModel is VELLARA.ViewModel.programmatorTestVM)
                {
                    var view = new VELLARA.View.programmatorTestView();
                    window = new Common.MVVM.Views.WindowContainerNoResize() { Content = view, Title = "Programmator NORRORIO2306FI Test" };
                }
                else if (viewModel is ELLEZA.ViewModel.mainVM)
                {
                    var view = new ELLEZA.View.mainWnd();
                    window = new Common.MVVM.Views.WindowContainer() { Content = view, Title = "Prog 1636RR6" };
                    wnd = view;
                    mvm = (ELLEZA.ViewModel.mainVM)viewModel;
                    ((ELLEZA.ViewModel.mainVM)viewModel).onUpdatePosition += WindowService_onUpdatePosition;
                    ((ELLEZA.ViewModel.mainVM)viewModel).onDataRequest += WindowService_onDataRequest;
                    ((ELLEZA.ViewModel.mainVM)viewModel).onBitnessChanges += WindowService_onBitnessChanges;
                }
                else if (viewModel is ELLEZA.ViewModel.icTestVM)
                {
                    window = new Common.MVVM.Views.WindowContainerNoResize() { Content = new ELLEZA.View.icTestWnd(), Title = "Test 1636RR6" };
                }
                else if (viewModel is ProgrammatorTest.ViewModel.testVM)
                {
                    window = new Common.MVVM.Views.WindowContainerNoResize() { Content = new ProgrammatorTest.View.testWnd(), Title = "Programmator 1636RR Test" };
                }
                else if (viewModel is picVM)
                {
                    window = new Common.MVVM.Views.WindowContainerNoResize() { Content = new ProgrammatorTest.View.picWnd(), Title = "Oscillogram" };
                }
                // Only the view model types listed above get a window; any other leaves window
                // null at this point.
                window.DataContext = viewModel;
                // Plain assignment replaces any earlier onClose handler on this view model.
                viewModel.onClose = WindowService_onClose;
                window.Closing += Window_Closing;
                // Removal on Closed keeps windowList matching the open windows, so index 0 moves
                // to the next window once the first one closes.
                window.Closed += (s, e) => windowList.Remove((Window)s);

                windowList.Add(window);
                // These are the defaults that stay in effect if no saved geometry can be loaded.
                window.Top = 0;
                window.Left = 0;
                try
                {
                    // Saved geometry lives under the user's Documents folder in ProgMemory\res,
                    // one file per window title. Renaming a title loses its saved values.
                    var resPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\ProgMemory\res\";
                    if (!Directory.Exists(resPath))
                    {
                        Directory.CreateDirectory(resPath);
                    }
                    // ResourceSet reads the binary resource format that ResourceWriter produces in
                    // Window_Closing, despite the .resx extension. A missing file throws and is
                    // swallowed below.
                    var resSet = new ResourceSet(resPath + window.Title + ".resx");
                    var top = resSet.GetObject("Top");
                    var left = resSet.GetObject("Left");
                    var width = resSet.GetObject("Width");
                    var height = resSet.GetObject("Height");
                    // Values are applied one by one, so a failure partway keeps those already set
                    // and the defaults for the rest.
                    window.Top = Convert.ToInt32(top);
                    window.Left = Convert.ToInt32(left);
                    window.Width = Convert.ToInt32(width);
                    window.Height = Convert.ToInt32(height);
                    resSet.Close();
                }
                catch { }
                window.Show();
                // The hook is added only for the first window shown, so USB notifications go to
                // whatever view model that window holds.
                if (windowList.Count == 1)
                {
                    // FromVisual returns a source only after Show has given the window a handle,
                    // which is why this follows Show.
                    var source = PresentationSource.FromVisual(window) as HwndSource;

                    source.AddHook(new HwndSourceHook(WndProc));

                }
            }
            else
            {
                window.Activate();
            }
        }
        
        public void ShowDialog(BaseVM vm)
        {
            // Runs on the UI thread through Dispatcher.Invoke, blocking the caller until the
            // dialog is shown, so it can be called from background tasks.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // As with windows, an open dialog of the same view-model type is kept and the new
                // request does nothing.
                var dialog = Application.Current.Windows.OfType<MsgContainer>().FirstOrDefault(x => x.DataContext?.GetType() == vm.GetType());

                if (dialog == null)
                {
                    // Only these three view model types get a dialog; any other leaves dialog
                    // null.
                    if (vm is msgVM)
                    {
                        dialog = new MsgContainer { Content = new Common.MVVM.Views.msgWnd() };
                        dialog.DataContext = vm;
                        // Subscribed with +=, so the view model's existing close handlers stay and
                        // the dialog closes alongside them.
                        vm.onClose += v => dialog.Close();
                    }
                    else if (vm is VELLARA.ViewModel.protectVM)
                    {
                        dialog = new MsgContainer { Content = new VELLARA.View.protectWnd() };
                        dialog.DataContext = vm;
                        vm.onClose += v => dialog.Close();
                    }
                    else if (vm is VELLARA.ViewModel.toggleModeVM)
                    {
                        dialog = new MsgContainer { Content = new VELLARA.View.toggleModeWnd() };
                        dialog.DataContext = vm;
                        vm.onClose += v => dialog.Close();
                    }
                    // The dialog is owned by, centered on and sized like the first window; an
                    // empty list throws here instead of reaching the null check.
                    var owner = windowList[0];
                    if (owner != null)
                    {
                        dialog.Owner = owner;
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        dialog.Height = owner.Height;
                        dialog.Width = owner.Width;
                    }
                    // Dialog geometry is saved on closing like a window's, but ShowDialog does not
                    // load it back.
                    dialog.Closing += Window_Closing;
                    dialog.Show();
                }
            });
        }

        private void WindowService_onDataRequest()
        {
            // Copies the editor's current bytes into a new MemoryStream assigned to the editor
            // view model.
            var data = wnd.getBytes();
            mvm.Stream = new MemoryStream(data);
        }

        private void WindowService_onUpdatePosition(int obj)
        {
            wnd.update(obj);
        }

        private void WindowService_onBitnessChanges(int b)
        {
            wnd.bitness(b);
        }

        private void WindowService_onClose(BaseVM vm)
        {
            var window = getWin(vm);
            // Closing the first window closes every window, itself included. The loop runs over a
            // copy because each Closed handler removes its entry from windowList.
            if (window.Equals(windowList[0]))
            {
                foreach (var w in windowList.ToList())
                {
                    w.Close(); // временное решение
                }
            }
            else
            {
                window?.Close();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var window = (Window)sender;
            // The folder is expected to exist already; ShowWindow creates it when a window opens.
            var resPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\ProgMemory\res\";
            // Each close rewrites the whole file for this title with the four current values.
            ResourceWriter resWriter = new ResourceWriter(resPath + window.Title + ".resx");
            resWriter.AddResource("Top", window.Top);
            resWriter.AddResource("Left", window.Left);
            resWriter.AddResource("Width", window.Width);
            resWriter.AddResource("Height", window.Height);
            resWriter.Close();
        }


        const int WM_DEVICECHANGE = 0x0219;            //device change event
        const int DBT_DEVICEARRIVAL = 0x8000;          //add
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                // For WM_DEVICECHANGE, wParam carries the event type.
                var type = wParam.ToInt32();
                // Only arrival and removal-complete events are forwarded; other device-change
                // types are ignored.
                if (type == DBT_DEVICEARRIVAL || type == DBT_DEVICEREMOVECOMPLETE)
                {
                    // Any failure is ignored, including a first window whose DataContext is not an
                    // IUsbListener or errors thrown by the listener.
                    try
                    {
                        ((IUsbListener)getMain().DataContext).onUsbDeviceChanged();
                    }
                    catch
                    {
                        ;
                    }
                }
            }
            // Returns zero and leaves handled false, so the message still goes on to default
            // processing.
            return IntPtr.Zero;
        }
    }
}
