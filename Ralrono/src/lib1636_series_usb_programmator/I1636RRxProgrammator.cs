using System;

namespace lib1636_series_usb_programmator
{
    /// <summary>
    /// Chip operations by block: power, erase, write access, read and write. It also reports
    /// connection state and errors.
    /// </summary>
    public interface I1636RRxProgrammator
    {
        void open();

        bool checkReplyIsOk();

        bool IsConnected { get; set; }

        //включить/выключить питание
        //state = true - усичление, false - выключение,
        //nosafe = true - снять защиту*, false - без снятия защиты.
        //* - не работает без nosafe == true
        bool TogglePower(bool state, bool nosafe);

        //стереть выбранный блок
        //block - номер блока
        bool EraseBlock(int block);

        //открыть доступ к записи заданного блока
        //block - номер блока
        bool OpenAccess(int block);

        //читать данные из микросхемы
        //pointer - смещение в памяти, идём назад (Конецпамяти - n)
        //n - количество читаемых байт
        byte[] ReadN512BytesFromBlock(int pointer, int n);

        //записать данные в микросхему
        //data - запись данных в память 
        //pointer - смещение в памяти (Начало - pointer)
        //n - количество записываемых байт
        void WriteN512BytesToBlock(byte[] data, int pointer, int n);

        /// <summary>
        /// Compares a read buffer with the expected data. The outcome is returned as a
        /// VerifyResult.
        /// </summary>
        VerifyResult Verify(byte[] actual, byte[] expected);

        void close();

        /// <summary>
        /// Both arguments are untyped, so handlers must cast them.
        /// </summary>
        event Action<object, object> onError;
    }
}
