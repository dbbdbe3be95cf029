/*
 * Drives the main programming window: a hex editor buffer holds the chip image in one of four
 * layouts chosen by selectedBitness. Every read, write, verify, erase and blank check goes through
 * ic for the current Area and Page. getDataLengthMultAndOffs, formatData, swap and setScreenData
 * convert between the screen buffer and device or file images. In layouts 2 and 3 the buffer is
 * twice the device size, and each 16-bit word sits in one half of a 4-byte slot. Changing sector,
 * page or bitness recomputes the shown address ranges and moves the editor selection, which is
 * reported through onUpdatePosition.
 */
using System.Collections.Generic;
using Common.MVVM.ViewModels;
using lib_logger;
using lib1636_series_usb_programmator;
using ProgMemory.Common.Files;
using ProgMemory.Common.MVVM.ViewModels;
using ProgMemory.Common.USB;
using System.Windows;
using System;
using System.IO;
using ProgMemory.ELLEZA.Model.IC;
using WPFHexaEditor.Core;
using ProgMemory.ELLEZA.Model.Hardware;
using ProgMemory.WindowEngine;


namespace ProgMemory.ELLEZA.ViewModel
{
    public class mainVM : BaseVM, IUsbListener,IHexEditorVM
    {
        private ILog log;
        private Model.IC.IC _ic;
        /// <summary>
        /// Area and Page are the target passed to every ic call. Area is ALL when no sector is
        /// chosen, and Page is 256 when the page list shows "Все".
        /// </summary>
        private Model.IC._1636RR6.MemoryArea Area { set; get; }
        private int Page { set; get; }
        private hexVM h;
        private listLogVM l;
        private List<string> pages; 
        private bool ap;
        private int selpage;
        private int sectBeginAddr;
        private int sectEndAddr;
        private int pageBeginAddr;
        private int pageEndAddr;
        private List<string> btns;
        /// <summary>
        /// Previous bitness index, used by selectedBitness to keep the buffer when switching only
        /// between indices 2 and 3.
        /// </summary>
        private int selbtns_mem;
        private int selbtns;
        private List<string> sect;
        private int selsec;
        private float p;

        public Model.Hardware.IProgrammator programmator { get; }

        public Model.IC.IC ic
        {
            get { return _ic; }
            set
            {
                _ic = value;
                notify("ic");
            }
        }
        public hexVM hex
        {
            get { return h;}
            set
            {
                h = value;
                notify("hex");
            }
        }
        public listLogVM logvm
        {
            get { return l;}
            set
            {
                l = value;
                notify("logvm");
            }
        }

        /// <summary>
        /// Passes straight through to hex.Stream, so hex must be assigned before this is used.
        /// </summary>
        public MemoryStream Stream
        {
            get { return hex.Stream; }
            set
            {
                hex.Stream = value;
            }
        }

        public List<string> pagesList
        {
            get { return pages; }
            set
            {
                pages = value;
                notify("pagesList");
            }
        }
        public bool allowPage
        {
            get { return ap; }
            set
            {
                ap = value;
                notify("allowPage");
            }
        }
        public int selectedPage
        {
            get { return selpage; }
            set
            {
                selpage = value;
                // List index 0 is "Все" and maps to Page 256; index n maps to page n-1, e.g. index
                // 1 is page 0.
                if (selpage > 0)
                {
                    Page = selpage - 1;    
                }
                else
                {
                    Page = 256;
                }
                
                int a = 0, b = 0;
                getDataLengthMultAndOffs(selectedBitness, ref a, ref b);

                // The ic pointer is scaled by mult so the selection lands on the matching spot in
                // the doubled 32-bit buffers, e.g. pointer 0x800 becomes 0x1000.
                int pp = ic.getPointerToStartAddress(Area, Page) * a;
                this.hex.Selection = pp;
                updatePageAddress();

                this.onUpdatePosition?.Invoke(pp);

                log.dbg("Page=" + this.Page.ToString());
                notify("selectedPage");
            }
        }
        public int SectBeginAddr
        {
            set
            {
                sectBeginAddr = value;
                notify("SectBeginAddr");
            }
            get { return sectBeginAddr; }
        }
        public int SectEndAddr
        {
            set
            {
                sectEndAddr = value;
                notify("SectEndAddr");
            }
            get { return sectEndAddr; }
        }
        public int PageBeginAddr
        {
            set
            {
                pageBeginAddr = value;
                notify("PageBeginAddr");
            }
            get { return pageBeginAddr; }
        }
        public int PageEndAddr
        {
            set
            {
                pageEndAddr = value;
                notify("PageEndAddr");
            }
            get { return pageEndAddr; }
        }
        public List<string> bitnessList
        {
            get { return btns; }
            set
            {
                btns = value;
                notify("bitnessList");
            }
        }
        public int selectedBitness
        {
            get { return selbtns; }
            set
            {
                selbtns = value;
                this.onBitnessChanges?.Invoke(selbtns);
                // Indices 2 and 3 use the same doubled buffer size, so switching between them
                // keeps the current contents. Any other change replaces the buffer with a fresh
                // 0xFF one from initScreenData.
                if (!((selbtns_mem == 2 && value == 3) || (selbtns_mem == 3 && value == 2)))
                {
                    initScreenData(selbtns);
                }
                selbtns_mem = selbtns;

                updateSectorAddress();
                updatePageAddress();
                notify("selectedBitness");
            }
        }
        public List<string> sectorsList
        {
            get { return sect; }
            set
            {
                sect = value;
                notify("sectorsList");
            }
        }

        public int selectedSector
        {
            get { return selsec; }
            set
            {
                selsec = value;
                // Sector list index n maps to MemoryArea value n-1. Index 0 ("Все") selects ALL,
                // resets the page to "Все" and disables page choice; updateSectorAddress then
                // recalculates the sector range.
                if (selsec > 0)
                {
                    this.Area = (Model.IC._1636RR6.MemoryArea)((byte)(selsec - 1));
                    allowPage = true;
                }
                else
                {
                    this.Area = Model.IC._1636RR6.MemoryArea.ALL;
                    selectedPage = 0;
                    allowPage = false; 
                    SectBeginAddr = 0;
                    SectEndAddr = 8 * 0x10000;
                }
                int a = 0, b = 0;
                getDataLengthMultAndOffs(selectedBitness, ref a, ref b);

                int pp = ic.getPointerToStartAddress(Area, Page) * a;
                this.hex.Selection = pp;
                updateSectorAddress();
                updatePageAddress();
                this.onUpdatePosition?.Invoke(pp);
                log.dbg("MemoryArea=" + this.Area.ToString());
                notify("selectedSector");
            }
        }

       
        public float percentage
        {
            set
            {
                p = value;
                notify("percentage");
            }
            get { return p; }
        }

        public IProgress<object> progress { get; }

        public ButtonClickCommand closeCmd { get; }
        public ButtonClickCommand writeCmd { get; }
        public ButtonClickCommand verifyCmd { get; }
        public ButtonClickCommand readCmd { get; }
        public ButtonClickCommand eraseCmd { get; } 
        public ButtonClickCommand stopCmd { get; } 
        public ButtonClickCommand logCmd { get; } 
        public ButtonClickCommand testClrCmd { get; }

        public mainVM()
        {
            progress = new Progress<object>();
            ((Progress<object>)progress).ProgressChanged += MainVM_ProgressChanged;
            hex = new hexVM();
            hex.onFileLoaded += Hex_onFileLoaded;
            hex.onFileSave += Hex_onSave;

            logvm = new listLogVM();
            log = Logger.getInstance(logvm);
            programmator = new Programmator1636RR6(log);
            programmator.Open();
            ic = new Model.IC._1636RR6(programmator,log);
            this.closeCmd = new ButtonClickCommand(() =>
            {
                onClose?.Invoke(this);
            });
            readCmd = new ButtonClickCommand(async () =>
            {
                byte[] data = new byte[0];
                try
                {
                    // On failure the error dialog is shown and the command returns before the
                    // buffer is touched. An empty result leaves the buffer as it was but still
                    // shows the completion message.
                    data = await ic.read(Area, Page, progress);
                }
                catch (Exception e)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                    return;
                }

                if (data.Length != 0)
                {
                    setScreenData(Area, Page, selectedBitness, data);
                    goTo(Area, Page, selectedBitness);
                }

                WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Чтение завершено"));
            });

            writeCmd = new ButtonClickCommand(async () =>
            {
                try
                {
                    // formatData checks the buffer length against the current layout and converts
                    // it to device order. A size mismatch throws and ends up in the error dialog.
                    var data = formatData(selectedBitness, null);
                    await ic.write(Area, Page, data, progress);
                }
                catch (Exception e)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                    return;
                }
                WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Программирование завершено"));

            });

            verifyCmd = new ButtonClickCommand(async () =>
            {
                bool res = false;
                try
                {
                    var data = formatData(selectedBitness, null);
                    res = await ic.verify(Area, Page, data, progress, true);
                }
                catch (Exception e)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                }
                // If verify threw, res is still false, so the error dialog is followed by the
                // failed-verification message.
                if (res)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Верификация прошла успешно."));
                }
                else
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Верификация не пройдена. Смотри лог."));
                }

            });
            testClrCmd = new ButtonClickCommand(async () =>
            {
                try
                {
                    byte[] tmp = null;

                    // The all-0xFF pattern is sized for the current layout (memory size, or twice
                    // it for indices 2 and 3) so that formatData's length check accepts it instead
                    // of the screen buffer.
                    switch(selectedBitness)
                    {
                        case 0://8 бит
                        case 1://16 бит
                            tmp = new byte[ic.getMemorySize()];
                            break;
                        case 2://32 бита LSB
                        case 3://32 бита MSB
                            tmp = new byte[ic.getMemorySize() * 2];
                            break;
                    }
                    for (int i = 0; i < tmp.Length; i++)
                    {
                        tmp[i] = 0xFF;
                    }

                    var data = formatData(selectedBitness, tmp);
                    // A match between the chip and the all-0xFF image for the current Area and
                    // Page is reported as a clean area.
                    bool res = await ic.verify(Area, Page, data, progress, false);
                    if (res)
                    {
                        WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Выбранная область памяти чиста"));
                    }
                    else
                    {
                        WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Выбранная область памяти содержит данные"));
                    }
                }
                catch (Exception e)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                }
            });
            eraseCmd = new ButtonClickCommand(async () =>
            {
                try
                {
                    await ic.erase(Area, Page, progress);
                }
                catch (Exception e)
                {
                    WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                    return;
                }
                WindowService.getInstance().ShowDialog(new msgVM("Сообщение", "Стирание завершено"));
            });

            stopCmd = new ButtonClickCommand(() =>
            {
                this.ic.stop();
            });

            logCmd = new ButtonClickCommand(() =>
            {

            });

            // init uses ic and hex, so it runs only after both are created.
            init();
            this.logCmd.Execute(null);
        }


        /// <summary>
        /// Raises onDataRequest before reading hex.Stream. swap then converts the buffer to file
        /// order, throwing if its length does not fit the layout, and the result goes to a
        /// DialogFileSaver.
        /// </summary>
        private void Hex_onSave()
        {
            onDataRequest?.Invoke();

            IFileSaver saver = new DialogFileSaver();
            byte[] f = hex.Stream.ToArray();

            var tmp = swap(Area, Page, selectedBitness, f);

            saver.Save(tmp);

        }
        /// <summary>
        /// A sector spans 0x800*0x100 = 0x80000 pointer units and the whole chip 0x800000. Dividing
        /// by getAddrDiv gives word addresses in non-8-bit layouts, e.g. pointer 0x80000 with
        /// divisor 2 gives 0x40000..0x7FFFF.
        /// </summary>
        private void updateSectorAddress()
        {
            int p = ic.getPointerToStartAddress(Area, Page);
            int d = getAddrDiv(selectedBitness);
            if (selectedSector > 0)
            {
                SectBeginAddr = p / d;
                SectEndAddr = SectBeginAddr + 0x800 * 0x100 / d - 1;
            }
            else
            {
                SectBeginAddr = 0;
                SectEndAddr = (0x80 * 0x10000) / d - 1;
            }
        }
        /// <summary>
        /// A single page spans 0x800 units, all pages of one sector span 0x80000, and nothing
        /// chosen spans 0x800000. Example: pointer 0x1000 in 8-bit mode gives 0x1000..0x17FF.
        /// </summary>
        private void updatePageAddress()
        {
            int p = ic.getPointerToStartAddress(Area, Page);
            int d = getAddrDiv(selectedBitness);
            if (selectedPage>0)
            {
                PageBeginAddr = p/d;
                PageEndAddr = PageBeginAddr + 0x800/d -1;
            }
            else
            {
                if (this.selectedSector == 0)//если выб все страницы и все сектора
                {
                    PageBeginAddr = 0;
                    PageEndAddr = (0x80 * 0x10000) / d-1;
                }
                else//если выбраны все страницы одного сектора
                {
                    PageBeginAddr = p / d;
                    PageEndAddr = PageBeginAddr + (int)(1024*512)/d - 1;
                }
            }
        }
        /// <summary>
        /// Fills the selection lists with "Все" as index 0 (257 page entries, 17 sector entries, 4
        /// bitness entries) and sets every selection to index 0. Setting bitness 0 runs
        /// initScreenData, after which the buffer is replaced by ic.getMemorySize() bytes of 0xFF.
        /// </summary>
        private void init()
        {
            pagesList = new List<string>();
            pagesList.Add("Все");
            for(int i = 0; i<0x100; i++)
            {
                pagesList.Add(i.ToString());
            }

            sectorsList = new List<string>();
            sectorsList.Add("Все");
            for (int i = 0; i <= 15; i++)
            {
                sectorsList.Add(i.ToString());
            }

            bitnessList = new List<string>();
            bitnessList.Add( "8 бит");
            bitnessList.Add( "16 бит");
            bitnessList.Add("32 бита (MSB)");
            bitnessList.Add("32 бита (LSB)");

            this.selectedPage = 0;
            this.selectedSector = 0;
            this.selectedBitness = 0;



            byte[] d = new byte[ic.getMemorySize()];
            for (int i = 0; i < d.Length; i++) d[i] = 0xFF;
            this.hex.Stream = new MemoryStream(d);
        }
        /// <summary>
        /// Scales the pointer by mult only and does not add offs, so in index 3 the selection lands
        /// at the start of the 4-byte slot rather than on the word.
        /// </summary>
        private void goTo(Model.IC._1636RR6.MemoryArea a, int p, int b)
        {
            int p1 = ic.getPointerToStartAddress(a, p);
            int m=0, o=0;

            getDataLengthMultAndOffs(b, ref m, ref o);
            p1 = p1 * m;

            hex.Selection = p1;

            onUpdatePosition?.Invoke(p1);
        }
        /// <summary>
        /// mult is the buffer size factor: 2 in the 32-bit layouts, where each 16-bit word takes a
        /// 4-byte slot. offs is the byte offset of the word inside that slot: 2 for index 3,
        /// otherwise 0. Indices outside 0..3 give mult 1 and offs 0.
        /// </summary>
        private void getDataLengthMultAndOffs(int b, ref int mult, ref int offs)
        {
            int m=1, o=0;

            switch (b)
            {
                case 0://8 бит
                    m = 1;
                    o = 0;
                    break;
                case 1://16 бит
                    m = 1;
                    o = 0;
                    break;
                case 2://32 бита LSB
                    m = 2;
                    o = 0;
                    break;
                case 3://32 бита MSB
                    m = 2;
                    o = 2;
                    break;
            }

            mult = m;
            offs = o;
        }


        /// <summary>
        /// Turns pointers into shown addresses: the divisor is 1 for index 0 and 2 for indices 1 to
        /// 3, so those layouts show 16-bit word addresses. Unknown indices give 1.
        /// </summary>
        private int getAddrDiv(int b)
        {
            switch (b)
            {
                case 0://8 бит
                    return 1;
                case 1://16 бит
                case 2://32 бита LSB
                case 3://32 бита MSB
                    return 2;

            }
            return 1;
        }
        /// <summary>
        /// Builds a device image of ic.getMemorySize() bytes from tmp, or from hex.Stream when tmp
        /// is null, after raising onDataRequest. With memory size s, the input must be s bytes for
        /// indices 0 and 1 and 2*s for indices 2 and 3.
        /// </summary>
        private byte[] formatData(int b, byte[] tmp)
        {
            onDataRequest?.Invoke();
            if (tmp == null)
            {
                tmp = hex.Stream.ToArray();
            }

            int mult = 0;
            int offs = 0;
            getDataLengthMultAndOffs(b, ref mult, ref offs);
            int s = ic.getMemorySize();
            if (tmp.Length != s * mult)//проверка размера данных
            {
                throw new Exception("Неправильный размер данных");
            }

            byte[] d = new byte[s];

            switch (b)
            {
                // Index 0 swaps each byte pair, e.g. screen bytes 12 34 become 34 12 in the image.
                case 0://8 бит
                    for (int i = 0; i < d.Length / 2; i++)
                    {
                        d[i * 2] = tmp[i * 2 + 1];
                        d[i * 2 + 1] = tmp[i * 2];
                    }
                    break;
                case 1://16 бит
                    for (int i = 0; i < d.Length; i++)
                    {
                        d[i] = tmp[i];
                    }
                    break;
                case 2://32 бита LSB
                case 3://32 бита MSB
                    // s*mult/4 slots each give one 2-byte word, which fills all s bytes of d. For
                    // example, with offs 2, slot 0 copies screen bytes 2 and 3 into d[0] and d[1].
                    for (int i = 0; i < s * mult / 4; i++)
                    {
                        d[i * 2] = tmp[i * 4 + offs];
                        d[i * 2 + 1] = tmp[i * 4 + offs + 1];
                    }
                    break;
            }

            goTo(Area, Page, b);

            return d;
        }


        /// <summary>
        /// Converts between file order and screen order for loading and saving, after the same
        /// length check as formatData. Index 0 returns tmp itself, not a copy; every other layout
        /// swaps each byte pair across the whole buffer.
        /// </summary>
        private byte[] swap(Model.IC._1636RR6.MemoryArea a, int p, int b, byte[] tmp)
        {
            int mult = 0;
            int offs = 0;
            getDataLengthMultAndOffs(b, ref mult, ref offs);
            int s = ic.getMemorySize();
            if (tmp.Length != s * mult)//проверка размера данных
            {
                throw new Exception("Неправильный размер данных");
            }

            byte[] d = new byte[tmp.Length];

            switch (b)
            {
                case 0://8 бит
                    d = tmp;
                    break;
                case 1://16 бит
                case 2://32 бита LSB
                case 3://32 бита MSB
                    for (int i = 0; i < d.Length / 2; i++)
                    {
                        d[i * 2] = tmp[i * 2 + 1];
                        d[i * 2 + 1] = tmp[i * 2];
                    }
                    break;
            }

            goTo(Area, Page, b);

            return d;
        }


        /// <summary>
        /// Copies the current buffer, writes data into it starting at the scaled pointer of area a
        /// and page p, then replaces hex.Stream with the copy. It throws when the buffer length
        /// does not fit the layout.
        /// </summary>
        private void setScreenData(Model.IC._1636RR6.MemoryArea a, int p, int b, byte[] data)
        {
            onDataRequest?.Invoke();
            byte[] d = hex.Stream.ToArray();
            int mult = 0;
            int offs = 0;
            getDataLengthMultAndOffs(b, ref mult, ref offs);
            int s = ic.getMemorySize();
            if (d.Length != s * mult)//проверка размера данных
            {
                throw new Exception("Неправильный размер данных");
            }

            int p1 = ic.getPointerToStartAddress(a, p)*mult;

            switch (b)
            {
                case 0://8 бит
                    for (int i = 0; i < data.Length/2; i++)
                    {
                        // Index 0 stores each word byte-swapped, the reverse of formatData's index
                        // 0 step.
                        d[p1 + (i * 2)] = data[2*i+1];
                        d[p1 + (i * 2) + 1] = data[2 * i];
                    }
                    break;
                case 1://16 бит
                    for (int i = 0; i < data.Length; i++){ d[p1+i] = data[i];}
                    break;
                case 2://32 бита LSB
                case 3://32 бита MSB
                    // Each 2-byte word goes into its own 4-byte slot at offs, leaving the other
                    // half of the slot untouched. For example, with offs 2, data[0] and data[1]
                    // land at p1+2 and p1+3.
                    for (int i = 0; i < (data.Length / 2); i++)
                    {
                        d[p1 + (i * 4) + offs] = data[i*2];
                        d[p1 + (i * 4) + offs + 1] = data[i * 2 + 1];
                    }

                    break;
            }

            this.hex.Stream = new MemoryStream(d);
            goTo(Area, Page, b);



        }
        /// <summary>
        /// Replaces the buffer with 0x800000*mult bytes of 0xFF and moves the editor to the start
        /// of ALL. This logs 8192 KB for indices 0 and 1 and 16384 KB for indices 2 and 3.
        /// </summary>
        private void initScreenData(int b)
        {
            int mult = 0;
            int offs = 0;
            getDataLengthMultAndOffs(b, ref mult, ref offs);
            int s = 0x80 * 0x10000;

            byte[] d = new byte[s*mult];
            for (int i = 0; i < d.Length; i++) d[i] = 0xFF;
            this.hex.Stream = new MemoryStream(d);
            log?.infi("Загружено " + (d.Length/1024).ToString()+" кбайт");
            goTo(Model.IC._1636RR6.MemoryArea.ALL, 0, b);
        }

        
        public void onUsbDeviceChanged()
        {
            this.programmator.Open();
        }
        /// <summary>
        /// The cast throws unless each reported value is a boxed float.
        /// </summary>
        void MainVM_ProgressChanged(object sender, object value)
        {
            percentage = (float)value;
        }
        /// <summary>
        /// Raised with the scaled selection position whenever a sector or page change, or goTo,
        /// moves the editor.
        /// </summary>
        public event Action<int> onUpdatePosition;

        /// <summary>
        /// Sector and page are reset to "Все" first, so Area is ALL before swap checks the file
        /// length against the current layout. A wrong length is shown and logged, and the buffer is
        /// left as it was. s is logged only when non-empty; l is logged as the size in KB.
        /// </summary>
        void Hex_onFileLoaded(byte[] file, int l, string s)
        {
            selectedSector = 0;
            selectedPage = 0;
            byte[] data = null;
            try
            {
                data = swap(Area, Page, selectedBitness, file);
            }
            catch (Exception e)
            {
                WindowService.getInstance().ShowDialog(new msgVM("Ошибка!", e.Message));
                this.log.err(e.Message);
                return;
            }
            this.hex.Stream = new MemoryStream(data);
            if(!s.Equals(""))
            {
                this.log.info("Открыт файл " + s);
            }
            this.log.info($"Загружено {l} кбайт");
        }
        /// <summary>
        /// Raised by formatData, setScreenData and Hex_onSave before they read hex.Stream.
        /// </summary>
        public event Action onDataRequest;

        /// <summary>
        /// Raised with the new index at the start of the selectedBitness setter, before any buffer
        /// rebuild or address update.
        /// </summary>
        public event Action<int> onBitnessChanges;
    }
}
