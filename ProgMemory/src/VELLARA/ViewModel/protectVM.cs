/*
 * Protection dialog model: it offers a fixed list of protectable address ranges and reports the
 * user's choice through ResultEvent as a ProtectDialogResult. There are three outcomes: Apply with
 * the selected ProtectOption, Remove with no option, or null for cancel. Each command raises the
 * event before closing the dialog. mainVM turns Apply into ic.SetProtect with the option's Code
 * and Remove into ic.Unprotect.
 */
using Common.MVVM.ViewModels;
using ProgMemory.WindowEngine;
using System;
using System.Collections.Generic;

namespace ProgMemory.VELLARA.ViewModel
{
    /// <summary>
    /// One selectable protection setting: Code is the byte passed on to the chip, and the two
    /// strings are display text only. For code 1, Display reads "000000h – 001FFFh  (SA0)".
    /// </summary>
    public class ProtectOption
    {
        public byte Code { get; }
        public string MemoryRange { get; }
        public string Sectors { get; }
        public string Display => MemoryRange + "  (" + Sectors + ")";
        public ProtectOption(byte code, string memoryRange, string sectors) { Code = code; MemoryRange = memoryRange; Sectors = sectors; }
    }

    /// <summary>
    /// Option stays null for Remove, so readers must check Action before using it.
    /// </summary>
    public class ProtectDialogResult
    {
        public ProtectAction Action { get; }
        public ProtectOption Option { get; }
        public ProtectDialogResult(ProtectAction action, ProtectOption option = null) { Action = action; Option = option; }
    }
    public class protectVM : BaseVM
    {
        private ProtectOption _selectedOption;

        /// <summary>
        /// Ranges that grow upward from address 0 come first, then ranges that grow downward from
        /// 7FFFFFh, then the whole memory. List order is display order, not code order: codes jump
        /// from 10 to 17, from 25 to 33 and from 42 to 49, and the whole-memory code 11 comes last.
        /// Sector spans match address spans at 2000h bytes per sector; for example, SA0 – SA1 is
        /// 000000h–003FFFh.
        /// </summary>
        public List<ProtectOption> Options { get; } = new List<ProtectOption>
        {
            new ProtectOption(1, "000000h – 001FFFh", "SA0"),
            new ProtectOption(2, "000000h – 003FFFh", "SA0 – SA1"),
            new ProtectOption(3, "000000h – 007FFFh", "SA0 – SA3"),
            new ProtectOption(4, "000000h – 00FFFFh", "SA0 – SA7"),
            new ProtectOption(5, "000000h – 01FFFFh", "SA0 – SA15"),
            new ProtectOption(6, "000000h – 03FFFFh", "SA0 – SA31"),
            new ProtectOption(7, "000000h – 07FFFFh", "SA0 – SA63"),
            new ProtectOption(8, "000000h – 0FFFFFh", "SA0 – SA127"),
            new ProtectOption(9, "000000h – 1FFFFFh", "SA0 – SA255"),
            new ProtectOption(10, "000000h – 3FFFFFh", "SA0 – SA511"),
            new ProtectOption(17, "000000h – 5FFFFFh", "SA0 – SA767"),
            new ProtectOption(18, "000000h – 6FFFFFh", "SA0 – SA895"),
            new ProtectOption(19, "000000h – 77FFFFh", "SA0 – SA959"),
            new ProtectOption(20, "000000h – 7BFFFFh", "SA0 – SA991"),
            new ProtectOption(21, "000000h – 7DFFFFh", "SA0 – SA1007"),
            new ProtectOption(22, "000000h – 7EFFFFh", "SA0 – SA1015"),
            new ProtectOption(23, "000000h – 7F7FFFh", "SA0 – SA1019"),
            new ProtectOption(24, "000000h – 7FBFFFh", "SA0 – SA1021"),
            new ProtectOption(25, "000000h – 7FDFFFh", "SA0 – SA1022"),
            new ProtectOption(33, "7FE000h – 7FFFFFh", "SA1023"),
            new ProtectOption(34, "7FC000h – 7FFFFFh", "SA1022 – SA1023"),
            new ProtectOption(35, "7F8000h – 7FFFFFh", "SA1020 – SA1023"),
            new ProtectOption(36, "7F0000h – 7FFFFFh", "SA1016 – SA1023"),
            new ProtectOption(37, "7E0000h – 7FFFFFh", "SA1008 – SA1023"),
            new ProtectOption(38, "7C0000h – 7FFFFFh", "SA992 – SA1023"),
            new ProtectOption(39, "780000h – 7FFFFFh", "SA960 – SA1023"),
            new ProtectOption(40, "700000h – 7FFFFFh", "SA896 – SA1023"),
            new ProtectOption(41, "600000h – 7FFFFFh", "SA768 – SA1023"),
            new ProtectOption(42, "400000h – 7FFFFFh", "SA512 – SA1023"),
            new ProtectOption(49, "200000h – 7FFFFFh", "SA256 – SA1023"),
            new ProtectOption(50, "100000h – 7FFFFFh", "SA128 – SA1023"),
            new ProtectOption(51, "080000h – 7FFFFFh", "SA64 – SA1023"),
            new ProtectOption(52, "040000h – 7FFFFFh", "SA32 – SA1023"),
            new ProtectOption(53, "020000h – 7FFFFFh", "SA16 – SA1023"),
            new ProtectOption(54, "010000h – 7FFFFFh", "SA8 – SA1023"),
            new ProtectOption(55, "008000h – 7FFFFFh", "SA4 – SA1023"),
            new ProtectOption(56, "004000h – 7FFFFFh", "SA2 – SA1023"),
            new ProtectOption(57, "002000h – 7FFFFFh", "SA1 – SA1023"),
            new ProtectOption(11, "000000h – 7FFFFFh", "SA0 – SA1023 (вся память)")
        };

        /// <summary>
        /// Raised by each button before the dialog closes; a null argument means cancel.
        /// </summary>
        public event Action<ProtectDialogResult> ResultEvent;
        public ProtectOption SelectedOption
        {
            get => _selectedOption;
            set { _selectedOption = value; notify("SelectedOption"); }
        }

        public ButtonClickCommand okCmd { get; }
        public ButtonClickCommand cancelCmd { get; }
        public ButtonClickCommand unprotectCmd { get; }


        public protectVM()
        {
            // Preselects the first range so that okCmd has an option to send unless the view
            // clears the selection.
            SelectedOption = Options[0];

            okCmd = new ButtonClickCommand(() =>
            {
                ResultEvent?.Invoke(new ProtectDialogResult(ProtectAction.Apply, SelectedOption));
                onClose?.Invoke(this);
            });
            // Cancel reports null rather than a result object; mainVM returns on null without
            // touching the chip.
            cancelCmd = new ButtonClickCommand(() =>
            {
                ResultEvent?.Invoke(null);
                onClose?.Invoke(this);
            });
            // Ignores the selection and reports Remove without an option.
            unprotectCmd = new ButtonClickCommand(() =>
            {
                ResultEvent?.Invoke(new ProtectDialogResult(ProtectAction.Remove));
                onClose?.Invoke(this);
            });
        }
    }
}
