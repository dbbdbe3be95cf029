/*
 * Runs erase and write tests on the chip through Test1636PP6, which sits on a TestProgrammator,
 * and shows progress in Counter and messages in logvm. The constructor builds the logger on logvm,
 * opens the programmator and creates the chip object on it. startCmd then runs the erase,
 * word-write and buffer-write steps in that order, each only when its flag is set. Each step gets
 * a callback that copies its count into Counter. stopCmd and onUsbDeviceChanged act on the same
 * chip and programmator objects.
 */
using lib_logger;
using ProgMemory.ELLEZA.Model.Hardware;
using System;
using Common.MVVM.ViewModels;
using ProgMemory.Common.USB;
using ProgMemory.ELLEZA.Model.IC.testing;
using ProgMemory.ELLEZA.Model.Hardware.testing.Hardware;

namespace ProgMemory.ELLEZA.ViewModel
{
    class icTestVM : BaseVM , IUsbListener
    {
        ILog log;
        TestProgrammator programmator;
        Test1636PP6 ic;

        int counter;
        public int Counter
        {
            get => counter;
            set
            {
                counter = value;
                notify("Counter");
            }
        }

        listLogVM l;
        public listLogVM logvm { get => l; set { l = value; notify("logvm"); } }

        byte offset;
        public byte Offset { get => offset; set { offset = value; notify("Offset"); } }
        uint startAddress;
        public uint StartAddress { get => startAddress; set { startAddress = value; notify("StartAddress"); } }
        bool needErase;
        public bool NeedErase { get => needErase; set { needErase = value; notify("NeedErase"); } }
        bool erase;
        public bool IsErase { get => erase; set { erase = value; notify("IsErase"); } }
        bool word;
        public bool IsWord { get => word; set { word = value; notify("IsWord"); } }
        bool buffer;
        public bool IsBuffer { get => buffer; set { buffer = value; notify("IsBuffer"); } }

        public icTestVM()
        {
            Counter = 0;
            // logvm is created before Logger.getInstance, which receives it, so log output goes
            // into this view model's list.
            logvm = new listLogVM();
            log = Logger.getInstance(logvm);
            log.showDbg = true;
            programmator = new TestProgrammator(log);
            programmator.Open();
            ic = new Test1636PP6(programmator, log);

            startCmd = new ButtonClickCommand(async () =>
            {

                // An exception from any step is written with log.err and skips the steps after it.
                try
                {
                    if (IsErase)
                    {
                        // Counter is reset before each step and then set by that step's callback.
                        Counter = 0;
                        await ic.erase_poff(Offset, (uint cntr) => { Counter = (int)cntr; });
                    }

                    if (IsWord)
                    {
                        Counter = 0;
                        // Both write steps send 0x400000 zero words (8 MiB), starting at
                        // StartAddress with Offset, and pass NeedErase through unchanged.
                        UInt16[] data = new UInt16[0x400000];

                        await ic.write_by_word_poff(data, Offset, StartAddress,NeedErase, (uint cntr) => { Counter = (int)cntr; });


                    }
                    if (IsBuffer)
                    {
                        await ic.write_by_buff_poff(StartAddress, new UInt16[0x400000], Offset, NeedErase, (uint cntr) => { Counter = (int)cntr; });

                    }
                }
                catch (Exception e) { log.err(e.Message); }
            });


            stopCmd = new ButtonClickCommand(async () =>
            {
                try
                {
                    // Any exception from stop is discarded, so the button gives no feedback on
                    // failure.
                    ic.stop();
                }
                catch (Exception) { }
            });

        }
        public ButtonClickCommand startCmd { get; }
        public ButtonClickCommand stopCmd { get; }
        
        /// <summary>
        /// Reopens the same programmator instance that ic was built on.
        /// </summary>
        public void onUsbDeviceChanged()
        {
            programmator.Open();
        }
    }
}
