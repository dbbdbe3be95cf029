/*
 * Drives the programmator test window. Each TestN property is a pass/fail flag bound to the view.
 * Its commands either mark manual checks as passed or run test objects asynchronously and store
 * their results. The tests built in the constructor share one _1636RR4Programmator, while the
 * oscillogram and 1636RR6 tests create their own device objects on each click. onUsbDeviceChanged
 * reopens the programmator and sets Test1 from IsConnected. The constructor calls it once, and
 * WindowService calls it on USB changes when this view model sits in the first window.
 */
using System;
using Common.MVVM.ViewModels;
using ProgMemory.Common.USB;
using ProgMemory.SOLDAREN.ViewModel;

namespace ProgMemory.ProgrammatorTest.ViewModel
{
    public class testVM : BaseVM, IUsbListener
    {
        private bool test1;
        private bool test2;
        private bool test3;
        private bool test4;
        private bool test5;
        private bool test6;
        private bool test7;
        /// <summary>
        /// Holds the nosafe power test's own result. It is kept apart from Test7, which is set only
        /// by the manual confirmation command.
        /// </summary>
        private bool t7run;
        private bool test8;
        private bool test9;
        private bool test10;
        private bool test11;

        private const bool passed = true;
        private const bool failed = false;
        /// <summary>
        /// Bound through IsEnabled and cleared while the memory verification commands run, then set
        /// back when they finish.
        /// </summary>
        private bool enabled;

        /// <summary>
        /// Shared by t5, t6, t7 and t10 and used by the power, close and error commands. It is
        /// assigned after the commands are built, which works because the lambdas read it only when
        /// invoked.
        /// </summary>
        private lib1636_series_usb_programmator.I1636RRxProgrammator programmator;

        /// <summary>
        /// t5, t6, t7 and t10 are created once in the constructor; t9 and t11 are created anew on
        /// each click of their commands.
        /// </summary>
        private ProgrammatorTest.Model.Tests.ITest t5;
        private ProgrammatorTest.Model.Tests.ITest t6;
        private ProgrammatorTest.Model.Tests.ITest t7;
        private ProgrammatorTest.Model.Tests.ITest t9;
        private ProgrammatorTest.Model.Tests.ITest t10;
        private ProgrammatorTest.Model.Tests.ITest t11;

        public bool Test1 { 
            get => test1; 
            set {
                test1 = value;
                notify(nameof(Test1));
            }
        }

        public bool Test2
        {
            get => test2;
            set
            {
                test2 = value;
                notify(nameof(Test2));
            }
        }

        public bool Test3
        {
            get => test3;
            set
            {
                test3 = value;
                notify(nameof(Test3));
            }
        }
        public bool Test4
        {
            get => test4;
            set
            {
                test4 = value;
                notify(nameof(Test4));
            }
        }

        public bool Test5
        {
            get => test5;
            set
            {
                test5 = value;
                notify(nameof(Test5));
            }
        }

        public bool Test6
        {
            get => test6;
            set
            {
                test6 = value;
                notify(nameof(Test6));
            }
        }

        public bool Test7
        {
            get => test7;
            set
            {
                test7 = value;
                notify(nameof(Test7));
            }
        }

        public bool test7run
        {
            get => t7run;
            set
            {
                t7run = value;
                notify(nameof(test7run));
            }
        }

        public bool Test8
        {
            get => test8;
            set
            {
                test8 = value;
                notify(nameof(Test8));
            }
        }

        public bool Test9
        {
            get => test9;
            set
            {
                test9 = value;
                notify(nameof(Test9));
            }
        }

        public bool Test10
        {
            get => test10;
            set
            {
                test10 = value;
                notify(nameof(Test10));
            }
        }

        public bool Test11
        {
            get => test11;
            set
            {
                test11 = value;
                notify(nameof(Test11));
            }
        }

        public bool IsEnabled { 
            get => enabled; 
            set {
                enabled = value;
                notify(nameof(IsEnabled));
            }
        }

        public ButtonClickCommand closeCmd { get; }

        public ButtonClickCommand test2_OK { get; }
        public ButtonClickCommand test3_OK { get; }
        public ButtonClickCommand test4_OK { get; }
        public ButtonClickCommand test5_OK { get; }
        public ButtonClickCommand test7_sub { get; }
        public ButtonClickCommand test7_OK { get; }
        public ButtonClickCommand test8_OK { get; }
        public ButtonClickCommand test9_OK { get; }
        public ButtonClickCommand test10_sub { get; }
        public ButtonClickCommand test11_sub { get; }

        public testVM()
        {

            // Test5 is not set here and starts at the default false.
            Test1 = failed;
            Test2 = failed;
            Test3 = failed;
            Test4 = failed;
            Test6 = failed;
            Test7 = failed;
            Test8 = failed;
            Test9 = failed;
            Test10 = failed;
            Test11 = failed;

            IsEnabled = true;

            closeCmd = new ButtonClickCommand(() => onClose?.Invoke(this));

            test2_OK = new ButtonClickCommand(() =>
            {
                Test2 = passed;
            });

            test3_OK = new ButtonClickCommand(() =>
            {
                Test3 = passed;
            });

            test4_OK = new ButtonClickCommand(async () =>
            {
                // Test 4's button runs t5, the normal power-on check, and stores its result.
                Test4 = await t5.RunToEnd();
            });

            test5_OK = new ButtonClickCommand(async () => 
            {
                // Test5 is marked passed at once and t6's own result is discarded. Test6 is set by
                // Programmator_onError instead, when a usb_write error arrives while t6 polls the
                // device.
                Test5 = true;
                programmator.onError += Programmator_onError;
                await t6.RunToEnd();
            });

            test7_sub = new ButtonClickCommand(async () =>
            {
                // The nosafe test's result goes to test7run, not Test7.
                test7run = await t7.RunToEnd();
            });

            test7_OK = new ButtonClickCommand(() =>
            {
                Test7 = passed;
                // Closing here follows the nosafe power test, which leaves the connection open.
                programmator.close();
            });

            test8_OK = new ButtonClickCommand(async () =>
            {
                Test8 = true;
                // Opens the oscillogram window, or activates an open one, before starting the SPI
                // loop. The loop runs until test9_OK calls Break.
                WindowEngine.WindowService.getInstance().ShowWindow(new picVM());
                // A separate _1636RR52ProgLayer is needed because oscillo_test casts its
                // programmator to the base Programmator1636PP5. This local shadows the shared
                // field.
                var programmator = new ProgrammatorTest.Model.Hardware._1636RR52ProgLayer();
                t9 = new ProgrammatorTest.Model.Tests.oscillo_test(programmator);
                await t9.RunToEnd();
            });

            test9_OK = new ButtonClickCommand(() =>
            {
                // Requires test8_OK to have run first, since t9 is created only there.
                t9.Break();
                Test9 = true;
            });

            test10_sub = new ButtonClickCommand(async () =>
            {
                // Disabled for the whole verification and re-enabled only after RunToEnd returns
                // normally.
                IsEnabled = false;
                Test10 = await t10.RunToEnd();
                IsEnabled = true;
            });

            test11_sub = new ButtonClickCommand(async () =>
            {
                IsEnabled = false;
                // A new test per click, so the 8388608-byte pattern file is regenerated each time.
                t11 = new ProgrammatorTest.Model.Tests.rr6_verify_test();
                Test11 = await t11.RunToEnd();
                IsEnabled = true;
            });

            programmator = new lib1636_series_usb_programmator._1636RR4Programmator();


            t5 = new ProgrammatorTest.Model.Tests._3_3v_prgled_test(programmator);
            t6 = new ProgrammatorTest.Model.Tests._3_3v_lost_test(programmator);
            t7 = new ProgrammatorTest.Model.Tests._3_3v_nosafe_test(programmator);
            // Constructing rr4_verify_test writes test_pp4.bin immediately.
            t10 = new ProgrammatorTest.Model.Tests.rr4_verify_test(programmator);

            // Opens the programmator once at start-up so Test1 shows the initial connection state.
            onUsbDeviceChanged();
        }


        private void Programmator_onError(object prg, object err)
        {
            // The cast requires err to hold an Errors value; any error other than usb_write leaves
            // Test6 unchanged.
            if((lib1636_series_usb_programmator.Errors)err == lib1636_series_usb_programmator.Errors.usb_write)
            {
                Test6 = true;
                // Detaches after the first usb_write error, so later errors do not reach this
                // handler.
                programmator.onError -= Programmator_onError;
            }
        }

        public void onUsbDeviceChanged()
        {
            // Called for every USB arrival or removal, whichever device it was, and reopens this
            // programmator each time.
            programmator.open();
            Test1 = programmator.IsConnected;
        }
    }
}
