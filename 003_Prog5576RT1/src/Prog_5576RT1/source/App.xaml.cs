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

        static Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (InstanceExists())
            {
                System.Environment.Exit(0);
            }

            var debug = e.Args.Contains("-debug");
            var test = e.Args.Contains("-test");

            if (test)
            {
                main = new programmatorTestVM();
            }
            else
            {
                main = new mainVM(false);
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
