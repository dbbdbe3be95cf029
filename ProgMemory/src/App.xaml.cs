/*
 * Starts the application as a single instance, picks one main view model from the command-line
 * switches and shows it through the window service. A second process finds the named mutex already
 * present and exits before any window is created.
 */
using Common.MVVM.ViewModels;
using ProgMemory;
using ProgMemory.VELLARA.ViewModel;
using ProgMemory.SOLDAREN.ViewModel;
using ProgMemory.WindowEngine;
using System;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace ProgMemory
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        BaseVM main;
        IWindowService ws = WindowService.getInstance();

        /// <summary>
        /// Static so the mutex handle stays referenced for the whole run; if it were collected, the
        /// name could vanish and a later launch would count as first.
        /// </summary>
        static Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (InstanceExists())
            {
                System.Environment.Exit(0);
            }

            // -debug reaches only the SOLDAREN and VELLARA main view models; -test selects the
            // test model in every branch that has one.
            var debug = e.Args.Contains("-debug");
            var test = e.Args.Contains("-test");

            // Switches are tested in this order and the first match wins; with none of them, -test
            // alone gives programmatorTestVM and no switch gives VELLARA mainVM.
            if (e.Args.Contains("-5576rt1"))
            {
                main = test ? new SOLDAREN.ViewModel.testVM() : new SOLDAREN.ViewModel.mainVM(debug);
            }
            else if (e.Args.Contains("-1636rr6"))
            {
                main = test ? new ELLEZA.ViewModel.icTestVM() : new ELLEZA.ViewModel.mainVM();
            }
            else if (e.Args.Contains("-1636rr4"))
            {
                main = new ProgrammatorTest.ViewModel.testVM();
            }
            else if (test)
            {
                main = new programmatorTestVM();
            }
            else
            {
                main = new VELLARA.ViewModel.mainVM(debug);
            }

            ws.ShowWindow(main);

            base.OnStartup(e);
        }
        private bool InstanceExists()
        {
            bool firstInstance;
            mutex = new Mutex(false, "ProgMemory", out firstInstance);
            return !firstInstance;
        }

    }
}
