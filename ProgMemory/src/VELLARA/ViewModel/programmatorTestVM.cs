/*
 * Hardware self-test screen for the programmator: it watches an Ft232DeviceModel and records
 * pass/fail flags for five checks. Test1 is set from the connected device's description, and tests
 * 2 to 4 run when their buttons are pressed. Test 5, the verification, can run only after test 4
 * has passed and while no verification is in progress. A disconnect resets every flag to false.
 */
using Common.MVVM.ViewModels;
using ProgMemory.Common.MVVM.ViewModels;
using ProgMemory.Common.USB;
using ProgMemory.VELLARA.Model;
using ProgMemory.VELLARA.Model.Tests;
using ProgMemory.WindowEngine;
using System;
using System.Linq;

namespace ProgMemory.VELLARA.ViewModel
{
    public class programmatorTestVM : BaseVM, IUsbListener
    {
        /// <summary>
        /// Substring that the connected device's description must contain for Test1 to pass.
        /// </summary>
        private const string EXPECTED_DESCRIPTION = "JTAG/SPI programmator v01";
        private const bool passed = true;
        private const bool failed = false;

        private bool test1;
        private bool? test2;
        private bool test3;
        private bool test4;
        private bool test5;
        private int verifyProgress;
        private bool isVerifying;
        private bool enabled;

        private readonly Ft232DeviceModel deviceModel;
        private ITest t2;
        private ITest t3;
        private ITest t4;
        private ITest t5;

        public bool Test1 { get => test1; set { test1 = value; notify("Test1"); } }
        public bool? Test2 { get => test2; set { test2 = value; notify("Test2"); } }
        public bool Test3 { get => test3; set { test3 = value; notify("Test3"); } }
        public bool Test4 { get => test4; set { test4 = value; notify("Test4"); notify("CanRunTest5"); } }
        public bool Test5 { get => test5; set { test5 = value; notify("Test5"); } }
        public int VerifyProgress { get => verifyProgress; set { verifyProgress = value; notify("VerifyProgress"); } }
        public bool IsVerifying { get => isVerifying; set { isVerifying = value; notify("IsVerifying"); notify("CanRunTest5"); } }
        /// <summary>
        /// True only when test 4 passed and no verification is running. It has no backing field, so
        /// its change notice comes from the Test4 and IsVerifying setters.
        /// </summary>
        public bool CanRunTest5 { get => test4 && !isVerifying; }
        public bool IsEnabled { get => enabled; set { enabled = value; notify("IsEnabled"); } }
        public ButtonClickCommand test2_OK { get; }
        public ButtonClickCommand test3_OK { get; }
        public ButtonClickCommand test4_OK { get; }
        public ButtonClickCommand test5_OK { get; }
        public ButtonClickCommand CloseCommand { get; }

        public programmatorTestVM()
        {
            deviceModel = new Ft232DeviceModel();
            deviceModel.DeviceConnected += DeviceModel_DeviceConnected;
            deviceModel.DeviceDisconnected += DeviceModel_DeviceDisconnected;

            t2 = new test2_ucc_signals_check(deviceModel);
            t3 = new test3_ucc_check(deviceModel);
            t4 = new test4_short_circuit(deviceModel);
            // Progress<int> delivers test 5's progress to the context captured here and feeds
            // VerifyProgress.
            var progress = new Progress<int>(p => VerifyProgress = p);
            t5 = new test5_verification(deviceModel, progress);

            Test1 = false;
            Test2 = false;
            Test3 = false;
            Test4 = false;
            Test5 = false;
            IsEnabled = true;
            test2_OK = new ButtonClickCommand(async () =>
            {
                Test2 = await t2.RunToEnd();
            });
            test3_OK = new ButtonClickCommand(async () =>
            {
                Test3 = await t3.RunToEnd();
            });

            test4_OK = new ButtonClickCommand(async () =>
            {
                Test4 = await t4.RunToEnd();
            });

            test5_OK = new ButtonClickCommand(async () =>
            {
                // IsVerifying blocks re-entry and, through CanRunTest5, disables test 5 until the
                // finally block clears it; any exception counts as a failure.
                if (IsVerifying) { return; }
                IsVerifying = true;
                VerifyProgress = 0;
                try
                {
                    Test5 = await t5.RunToEnd();
                }
                catch { Test5 = false; }
                finally { IsVerifying = false; }
            });

            CloseCommand = new ButtonClickCommand(() => onClose?.Invoke(this));
            // Called after the handlers are attached, so any connect event it raises reaches
            // DeviceModel_DeviceConnected and can set Test1.
            deviceModel.CheckDeviceState();
        }


        private void DeviceModel_DeviceConnected(object sender, DeviceConnectedEventArgs e)
        {
            // A null description, or one without EXPECTED_DESCRIPTION, fails the test.
            Test1 = e.Description != null && e.Description.Contains(EXPECTED_DESCRIPTION);
        }
        private void DeviceModel_DeviceDisconnected(object sender, EventArgs e)
        {
            Test1 = false;
            Test2 = false;
            Test3 = false;
            Test4 = false;
            Test5 = false;
        }

        /// <summary>
        /// Re-queries the device on every USB change; the connect and disconnect handlers then
        /// update the flags.
        /// </summary>
        public void onUsbDeviceChanged()
        {
            deviceModel.CheckDeviceState();
        }
    }
}
