/*
 * Talks to a USB device that appears as a raw drive. It opens candidate drives through Win32
 * CreateFile, reads the 512-byte sector at byte offset 0xE00, and accepts the first drive whose
 * leading bytes equal the configured ID string. The accepted handle is kept in _hDevice and is
 * shared by every read and write method, so those methods assume a detection call has already
 * returned true. DeviceDetected tells subscribers when the connection changes, and Approved
 * decides whether DetectDeviceHandle keeps a match. WriteSector stamps the same ID into the buffer
 * it writes at that offset.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Concurrent;

namespace Ralrono
{
    public class Sector
    {
        /// <summary>
        /// Checked only by DetectDeviceHandle, which keeps a matching drive only while this is
        /// true.
        /// </summary>
        public bool Approved { get; set; }
        private const int SECTOR_SIZE = 512;
        /// <summary>
        /// The tag offset 0xE00 used below equals SECTOR_NUMBER × SECTOR_SIZE, 7 × 512 = 3584.
        /// </summary>
        private const int SECTOR_NUMBER = 7;

        /// <summary>
        /// Handle of the accepted drive. Read and write methods use it as it is, so call them only
        /// after a detection call has returned true.
        /// </summary>
        private IntPtr _hDevice;
        public String _usbDeviceID { get; private set; }
        /// <summary>
        /// Set true only when a detection call keeps a handle. It decides whether an old handle
        /// must be closed first and whether DeviceDetected(true) fires.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// _rdBuff is handed out by GetRdBuff; _wrBuff receives the ID bytes in the constructor.
        /// </summary>
        private byte[] _rdBuff;
        private byte[] _wrBuff;

        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        private const uint GENERIC_WRITE = 0x40000000;
        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_BEGIN = 0;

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

        /// <summary>
        /// By-value overload with the high part passed as 0, used where the offset fits in the low
        /// 32 bits, such as 0xE00 and ReadBytes' startbyte.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetFilePointer(
          IntPtr hFile,          // handle to file
          uint lDistanceToMove,  // bytes to move pointer
          uint lpDistanceToMoveHigh, // bytes to move pointer
          uint dwMoveMethod      // starting point
          );

        /// <summary>
        /// By-reference overload that takes the upper 32 bits of a 64-bit offset; ReadSectors and
        /// WriteSectors use it to reach sectors beyond 4 GiB.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetFilePointer(IntPtr hFile, uint lDistanceToMove, ref uint lpDistanceToMoveHigh, uint dwMoveMethod);

        /// <summary>
        /// Raised directly rather than through ?.Invoke, so a handler must be subscribed before any
        /// detection call.
        /// </summary>
        public event Action<bool> DeviceDetected;

        [DllImport("kernel32.dll", SetLastError = true)]
        unsafe static extern bool WriteFile(IntPtr handle, void* buffer, int numBytesToWrite, int* numBytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);
        
        /// <summary>
        /// Copies the ID into _wrBuff one char per byte, keeping only each char's low 8 bits. An ID
        /// longer than SECTOR_SIZE throws IndexOutOfRangeException.
        /// </summary>
        public Sector(String usbdeviceid)
        {
            _usbDeviceID = usbdeviceid;
            _rdBuff = new byte[SECTOR_SIZE];
            _wrBuff = new byte[SECTOR_SIZE];
            for (int i = 0; i < _usbDeviceID.Length; i++)
            {
                _wrBuff[i] = (byte)_usbDeviceID[i];
            }
            _isConnected = false;
        }


        /// <summary>
        /// Returns the internal array itself, not a copy, so callers share it and can change it.
        /// </summary>
        public byte[] GetRdBuff()
        {
            return _rdBuff;
        }

        /// <summary>
        /// Scans \\.\PHYSICALDRIVE0 through 5, reading the sector at 0xE00 on each and comparing
        /// its first bytes with the ID. A match is stored in _hDevice and raises
        /// DeviceDetected(true) if nothing was connected, but it is kept only when Approved is
        /// true; otherwise its handle is closed and scanning goes on. If no drive is kept, any
        /// previous handle is closed, _isConnected is cleared, DeviceDetected(false) is raised and
        /// false is returned. So with Approved false, subscribers see true and then false.
        /// </summary>
        unsafe public bool DetectDeviceHandle()
        {
            String name = @"\\.\PHYSICALDRIVE";
            for (byte n = 0; n <= 5; n++)
            {
                bool ok = true;
                IntPtr h = Sector.CreateFile(name + n.ToString(),
                   GENERIC_READ | GENERIC_WRITE,
                    FILE_SHARE_READ | FILE_SHARE_WRITE,
                    0,
                    OPEN_EXISTING,
                    FILE_ATTRIBUTE_NORMAL,
                    0);
                // dwMoveMethod 0 seeks from the start of the drive to the tag sector.
                Sector.SetFilePointer(h, 0x00E00, 0, 0);
                byte[] bytearr = new byte[SECTOR_SIZE];

                fixed (byte* ptr = &bytearr[0])
                {
                    int dwBytesRead = 0;
                    // The result is not checked: a failed open or read leaves the buffer
                    // zero-filled, and the comparison below treats that like any other content.
                    Sector.ReadFile(h, ptr, SECTOR_SIZE, &dwBytesRead, 0);
                }

                // Chars are compared numerically with bytes, so an ID char above 255 can never
                // match.
                for (Int32 i = 0; i < _usbDeviceID.Length; i++)
                {
                    if (_usbDeviceID[i] != bytearr[i])
                    {
                        ok = false;
                        break;
                    }
                }

                if (ok)
                {
                    // A handle kept from an earlier call is closed before it is replaced.
                    if (_isConnected)
                        CloseHandle(_hDevice);
                    _hDevice = h;
                    if (!_isConnected)
                        DeviceDetected(true);
                    // Without approval the match falls through to CloseHandle(h) below, and
                    // _hDevice is left holding that closed handle.
                    if (Approved)
                    {
                        _isConnected = true;
                        return true;
                    }
                }
                CloseHandle(h);
            }
            // Reached only when no drive was kept.
            if (_isConnected)
                CloseHandle(_hDevice);
            _isConnected = false;
            DeviceDetected(false);
            return false;
        }

        /// <summary>
        /// Scans removable volumes listed by DriveInfo rather than physical drives, and ignores
        /// Approved. It first drops any current connection, so a match always raises
        /// DeviceDetected(true). A miss returns false without raising DeviceDetected(false). An
        /// empty ID returns false before any drive is opened.
        /// </summary>
        unsafe public bool Detect()
        {
            if (_usbDeviceID == "")
                return false;
            if (_isConnected)
                CloseHandle(_hDevice);
            _isConnected = false;
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {

                if (di.DriveType == DriveType.Removable)
                {
                    // A name such as E:\ is trimmed to E: and prefixed, giving \\.\E:, which opens
                    // the volume as a raw device.
                    IntPtr h = Sector.CreateFile(@"\\.\" + di.Name.TrimEnd('\\'),
                        GENERIC_READ | GENERIC_WRITE,
                        FILE_SHARE_READ | FILE_SHARE_WRITE,
                        0,
                        OPEN_EXISTING,
                        FILE_ATTRIBUTE_NORMAL,
                        0);
                    Sector.SetFilePointer(h, 0x00E00, 0, 0);

                    byte[] bytearr = new byte[SECTOR_SIZE];

                    fixed (byte* ptr = &bytearr[0])
                    {
                        int dwBytesRead = 0;
                        Sector.ReadFile(h, ptr, SECTOR_SIZE, &dwBytesRead, 0);
                    }
                    

                    bool ok = true;
                    for(int i = 0; i < _usbDeviceID.Length; i++)
                    {
                        if (_usbDeviceID[i] != bytearr[i])
                        {
                            ok = false;
                            break;
                        }
                    }

                    // The matched handle replaces _hDevice with no close here, because the old one
                    // was already closed at the start of this method.
                    if (ok)
                    {
                        _hDevice = h;
                        if (!_isConnected)
                            DeviceDetected(true);
                        _isConnected = true;
                        return true;
                    }
                    CloseHandle(h);
                }
            }
            return false;
        }

        public bool IsConnected()
        {
            if(_isConnected)
                return true;
            return false;
        }
        /// <summary>
        /// Clears the caller's array, seeks to 0xE00 and reads one sector into it. The array must
        /// hold at least SECTOR_SIZE bytes, an empty array throws at &amp;bytearr[0], and only the
        /// ReadFile result is checked, not the byte count.
        /// </summary>
        unsafe public bool ReadSector(ref byte[] bytearr)
        {
            Array.Clear(bytearr, 0, bytearr.Length);
            Sector.SetFilePointer(_hDevice, 0x00E00, 0, 0);

            fixed (byte* ptr = &bytearr[0])
            {
                int dwBytesRead = 0;
                if (!Sector.ReadFile(_hDevice, ptr, SECTOR_SIZE, &dwBytesRead, 0))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads length bytes from byte offset startbyte, which is limited to 32 bits. A null array
        /// is allocated with length bytes; an existing array is cleared and must already be at
        /// least length long.
        /// </summary>
        unsafe public bool ReadBytes(ref byte[] bytearr, uint startbyte, int length)
        {
            if (bytearr == null)
                bytearr = new byte[length];
            else
                Array.Clear(bytearr, 0, bytearr.Length);
            Sector.SetFilePointer(_hDevice, startbyte, 0, 0);
            fixed (byte* ptr = &bytearr[0])
            {
                int dwBytesRead = 0;
                if (!Sector.ReadFile(_hDevice, ptr, length, &dwBytesRead, 0))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads numberofsectors whole sectors starting at startsectornumber, and fails unless
        /// every byte arrives. Zero sectors throws, since outdata[0] does not exist.
        /// </summary>
        unsafe public bool ReadSectors(out byte[] outdata, uint startsectornumber, int numberofsectors)
        {
            outdata = new byte[numberofsectors * SECTOR_SIZE];
            // The byte offset is startsectornumber × 512, that is startsectornumber << 9. Its
            // upper 32 bits are therefore startsectornumber >> 23, and the uint product below
            // keeps the lower 32. For example, sector 0x800000 gives high 1 and low 0, an offset
            // of 2^32.
            uint high = startsectornumber >> 23;
            Sector.SetFilePointer(_hDevice, startsectornumber * SECTOR_SIZE, ref high, 0);

            fixed (byte* ptr = &outdata[0])
            {
                int bytesRead = 0;
                if (!Sector.ReadFile(_hDevice, ptr, outdata.Length, &bytesRead, 0))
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
        /// Writes data to consecutive sectors from startsectornumber. The length must be exactly
        /// numberofsectors × 512, and a short write also returns false.
        /// </summary>
        unsafe public bool WriteSectors(byte[] data, uint startsectornumber, int numberofsectors)
        {
            if (data.Length != SECTOR_SIZE * numberofsectors)
                return false;
            // Same 64-bit split of the offset as in ReadSectors.
            uint high = startsectornumber >> 23;
            Sector.SetFilePointer(_hDevice, startsectornumber * SECTOR_SIZE, ref high, 0);

            fixed (byte* ptr = data)
            {
                int byteswritten = 0;
                if (!WriteFile(_hDevice, ptr, data.Length, &byteswritten, 0))
                {
                    return false;
                }

                if(byteswritten != data.Length)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Closes the handle but leaves _isConnected unchanged.
        /// </summary>
        public bool CloseSector()
        {
            return CloseHandle(_hDevice);
        }
        /// <summary>
        /// Overwrites the first ID-length bytes of the caller's array with the ID, then writes
        /// SECTOR_SIZE bytes of it at 0xE00, the place detection reads. The array is changed in
        /// place and must be at least SECTOR_SIZE long; the count of bytes written is not checked.
        /// </summary>
        unsafe public bool WriteSector(byte[] bytearr)
        {
            for (int i = 0; i < _usbDeviceID.Length; i++)
            {
                bytearr[i] = (byte)_usbDeviceID[i];
            }

            Sector.SetFilePointer(_hDevice, 0x00E00, 0, 0);
            
            fixed (byte* ptr = bytearr)
            {
                int dwBytesWritten = 0;
                if(!WriteFile(_hDevice, ptr,Sector.SECTOR_SIZE, &dwBytesWritten, 0))
                {
                    return false;
                }
            }

            return true;
        }

        public int GetSectorSize()
        {
            return SECTOR_SIZE;
        }
    }
}
