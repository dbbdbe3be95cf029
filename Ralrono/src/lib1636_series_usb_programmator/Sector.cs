/*
 * Raw-drive channel used internally by the programmator classes. Detect scans \\.\PHYSICALDRIVE0
 * through 15, reads the 512-byte sector at byte offset 0xE00, and keeps the first drive whose
 * leading bytes equal the ID given to the constructor. The kept handle in hDevice is shared by all
 * read and write methods, which assume Detect has returned true. DeviceDetected reports connection
 * changes; it is raised directly, so a handler must be subscribed before Detect is called.
 */
using System;
using System.Runtime.InteropServices;

namespace lib1636_series_usb_programmator
{
    internal class Sector
    {
        private const int SECTOR_SIZE = 512;
        /// <summary>
        /// The tag offset 0xE00 used below equals SECTOR_NUMBER × SECTOR_SIZE, 7 × 512.
        /// </summary>
        private const int SECTOR_NUMBER = 7;

        private IntPtr hDevice;
        private string deviceID { get; set; }
        private byte[] rdBuff;
        private byte[] wrBuff;

        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        private const uint GENERIC_WRITE = 0x40000000;
        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_BEGIN = 0;
        /// <summary>
        /// Drives are opened unbuffered, and Windows then expects transfer offsets and sizes in
        /// whole sectors.
        /// </summary>
        private const uint FILE_FLAG_NO_BUFFERING = 0x20000000;

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr CreateFile(
          string FileName,          // file name
          uint DesiredAccess,       // access mode
          uint ShareMode,           // share mode
          uint SecurityAttributes,  // Security Attributes
          uint CreationDisposition, // how to create
          uint FlagsAndAttributes,  // file attributes
          int hTemplateFile         // handle to template file
          );

        [DllImport("kernel32", SetLastError = true)]
        unsafe public static extern bool ReadFile(IntPtr hFile, void* lpBuffer, int nNumberOfBytesToRead, int* lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetFilePointer(
          IntPtr hFile,          // handle to file
          uint lDistanceToMove,  // bytes to move pointer
          uint lpDistanceToMoveHigh, // bytes to move pointer
          uint dwMoveMethod      // starting point
          );

        /// <summary>
        /// Takes the upper 32 bits of the offset, which lets ReadSectors and WriteSectors address
        /// past 4 GiB.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetFilePointer(IntPtr hFile, uint lDistanceToMove, ref uint lpDistanceToMoveHigh, uint dwMoveMethod);

        public event Action<bool> DeviceDetected;

        [DllImport("kernel32.dll", SetLastError = true)]
        unsafe static extern bool WriteFile(IntPtr handle, void* buffer, int numBytesToWrite, int* numBytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Callers use this to size their command and reply buffers.
        /// </summary>
        public int Size { get { return SECTOR_SIZE; } }
        
        /// <summary>
        /// Set by Detect; Close leaves it unchanged.
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Stores the ID in wrBuff one char per byte, keeping each char's low 8 bits. IDs longer
        /// than 512 chars throw.
        /// </summary>
        public Sector(string usbdeviceid)
        {
            deviceID = usbdeviceid;
            rdBuff = new byte[SECTOR_SIZE];
            wrBuff = new byte[SECTOR_SIZE];
            for (int i = 0; i < deviceID.Length; i++)
            {
                wrBuff[i] = (byte)deviceID[i];
            }
            IsConnected = false;
        }        

        /// <summary>
        /// On a match, any previously kept handle is closed and replaced, DeviceDetected(true)
        /// fires only if nothing was connected, and true is returned. If all sixteen drives miss,
        /// the old handle is closed, IsConnected is cleared and DeviceDetected(false) is raised,
        /// even if nothing was connected before.
        /// </summary>
        unsafe public bool Detect()
        {                        
            String name = @"\\.\PHYSICALDRIVE";
            for (byte n = 0; n <= 15; n++)
            {
                bool ok = true;
                IntPtr h = Sector.CreateFile(name + n.ToString(),
                   GENERIC_READ | GENERIC_WRITE,
                    FILE_SHARE_READ | FILE_SHARE_WRITE,
                    0,
                    OPEN_EXISTING,
                    FILE_FLAG_NO_BUFFERING | FILE_ATTRIBUTE_NORMAL,
                    0);
                Sector.SetFilePointer(h, 0x00E00, 0, 0);
                byte[] bytearr = new byte[SECTOR_SIZE];

                fixed (byte* ptr = &bytearr[0])
                {
                    int dwBytesRead = 0;
                    // The result is ignored: a failed open or read leaves zeros in bytearr for the
                    // comparison.
                    Sector.ReadFile(h, ptr, SECTOR_SIZE, &dwBytesRead, 0);
                }

                // Chars are compared numerically with bytes, so an ID char above 255 never
                // matches.
                for (Int32 i = 0; i < deviceID.Length; i++)
                {
                    if (deviceID[i] != bytearr[i])
                    {
                        ok = false;
                        break;
                    }
                }

                if (ok)
                {
                    if (IsConnected)
                        CloseHandle(hDevice);
                    hDevice = h;
                    if(!IsConnected)
                        DeviceDetected(true);
                    IsConnected = true;
                    return true;                   
                }
                CloseHandle(h);
            }
            if (IsConnected)
                CloseHandle(hDevice);
            IsConnected = false;
            DeviceDetected(false);
            return false;
        }


        #region Write&&Read

        /// <summary>
        /// Clears the caller's array and reads one sector from 0xE00 into it. The array needs at
        /// least SECTOR_SIZE bytes, and the byte count is not checked.
        /// </summary>
        unsafe public bool ReadSector(ref byte[] bytearr)
        {
            Array.Clear(bytearr, 0, bytearr.Length);
            Sector.SetFilePointer(hDevice, 0x00E00, 0, 0);

            fixed (byte* ptr = &bytearr[0])
            {
                int dwBytesRead = 0;
                if (!Sector.ReadFile(hDevice, ptr, SECTOR_SIZE, &dwBytesRead, 0))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads length bytes from byte offset startbyte. A null array is allocated; an existing
        /// one is cleared and must hold at least length bytes.
        /// </summary>
        unsafe public bool ReadBytes(ref byte[] bytearr, uint startbyte, int length)
        {
            if (bytearr == null)
                bytearr = new byte[length];
            else
                Array.Clear(bytearr, 0, bytearr.Length);
            Sector.SetFilePointer(hDevice, startbyte, 0, 0);
            fixed (byte* ptr = &bytearr[0])
            {
                int dwBytesRead = 0;
                if (!Sector.ReadFile(hDevice, ptr, length, &dwBytesRead, 0))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads whole sectors and fails unless all numberofsectors × 512 bytes arrive. Zero
        /// sectors throws at outdata[0].
        /// </summary>
        unsafe public bool ReadSectors(out byte[] outdata, uint startsectornumber, int numberofsectors)
        {
            outdata = new byte[numberofsectors * SECTOR_SIZE];
            // The offset is startsectornumber << 9, so its high 32 bits are startsectornumber >>
            // 23 and the wrapping uint product gives the low 32. For example, sector 2048 gives
            // high 0 and low 1048576.
            uint high = startsectornumber >> 23;
            Sector.SetFilePointer(hDevice, startsectornumber * SECTOR_SIZE, ref high, 0);

            fixed (byte* ptr = &outdata[0])
            {
                int bytesRead = 0;
                if (!Sector.ReadFile(hDevice, ptr, outdata.Length, &bytesRead, 0))
                {
                    return false;
                }

                if (bytesRead != outdata.Length)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Refuses data whose length is not exactly numberofsectors × 512, then returns false on a
        /// short write.
        /// </summary>
        unsafe public bool WriteSectors(byte[] data, uint startsectornumber, int numberofsectors)
        {
            if (data.Length != SECTOR_SIZE * numberofsectors)
                return false;

            uint high = startsectornumber >> 23;
            Sector.SetFilePointer(hDevice, startsectornumber * SECTOR_SIZE, ref high, 0);

            fixed (byte* ptr = data)
            {
                int byteswritten = 0;
                if (!WriteFile(hDevice, ptr, data.Length, &byteswritten, 0))
                {
                    return false;
                }

                if (byteswritten != data.Length)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Releases the handle without clearing IsConnected.
        /// </summary>
        public bool Close()
        {
            return CloseHandle(hDevice);
        }

        /// <summary>
        /// Stamps the ID into the start of the caller's array in place, then writes SECTOR_SIZE
        /// bytes at the tag offset 0xE00 that Detect reads.
        /// </summary>
        unsafe public bool WriteSector(byte[] bytearr)
        {
            for (int i = 0; i < deviceID.Length; i++)
            {
                bytearr[i] = (byte)deviceID[i];
            }

            Sector.SetFilePointer(hDevice, 0x00E00, 0, 0);
            
            fixed (byte* ptr = bytearr)
            {
                int dwBytesWritten = 0;
                if(!WriteFile(hDevice, ptr,Sector.SECTOR_SIZE, &dwBytesWritten, 0))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion
    }

}
