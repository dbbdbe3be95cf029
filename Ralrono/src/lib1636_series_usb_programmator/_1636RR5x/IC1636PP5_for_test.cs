/*
 * Test subclass of IC1636PP5 that exposes unprotection of SECTOR1 and an erase routine built from
 * raw serialized commands sent through the programmator.
 */
using Fenbevel;

namespace lib1636_series_usb_programmator._1636RR5x
{
    public class IC1636PP5_for_test : IC1636PP5
    {
        public IC1636PP5_for_test(Programmator1636PP5 prg) : base(prg) { }
        public bool unprotectSector()
        {
            return unprotectSector(Fenbevel.IC1636PP5.MemoryArea.SECTOR1);
        }
        /// <summary>
        /// Picks an erase opcode for the area, with ALL and unknown areas sharing one. It then runs
        /// in order: write enable; send the erase command followed by a status read; require
        /// RDY_BSY high in that reply; read status again and require both RDY_BSY and EPE low. Each
        /// check looks at the last byte of the reply, and any failed step returns false at once.
        /// </summary>
        public bool eraseICMemory(IC1636PP5.MemoryArea area)
        {
            byte[] data = new byte[0];

            // rdsr1 serves both as the status read appended to the erase command and as the
            // standalone status poll afterwards.
            byte[] rdsr1 = IC1636PP5.Command.GetSerialized(0x05, 2);
            byte[] comm = null;
            switch (area)
            {
                case MemoryArea.ALL:
                    comm = IC1636PP5.Command.GetSerialized(0x60);
                    break;
                case MemoryArea.SECTOR1:
                    comm = IC1636PP5.Command.GetSerialized(0xD8, 0x000001u);
                    break;
                case MemoryArea.SECTOR2:
                    comm = IC1636PP5.Command.GetSerialized(0xD8, 0x010001u);
                    break;
                default:
                    comm = IC1636PP5.Command.GetSerialized(0x60);
                    break;
            }
            
            if (!writeEnable())
            {
                return false;
            }
            if (!programmator.sendSPI(comm, rdsr1, 100, ref data))
            {
                return false;
            }
            if (getStatusBit(data[data.Length - 1], StatusReg.Bit.RDY_BSY) != StatusReg.BitState.HI)
            {
                return false;
            }
            if (!programmator.sendSPI(rdsr1, 0, ref data))
            {
                return false;
            }
            if (getStatusBit(data[data.Length - 1], StatusReg.Bit.RDY_BSY) != StatusReg.BitState.LOW)
            {
                return false;
            }
            if (getStatusBit(data[data.Length - 1], StatusReg.Bit.EPE) != StatusReg.BitState.LOW)
            {
                return false;
            }
            return true;            
        }
    }
}
