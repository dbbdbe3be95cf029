using System.Text;
using lib_logger;

namespace ProgMemory.VELLARA.Model.Hardware
{
    /// <summary>
    /// Логгирование SPI-транзакций в файл лога через Logger.getInstance().dbg().
    /// Формат: [SPI TX] / [SPI RX] &lt;вызывающий метод&gt;: код инструкции, число байт и hex-байты данных.
    /// Длинные выборки (>32 байт, например чтение страниц памяти) выводят только код и длину,
    /// чтобы не переполнять файл лога мегабайтами hex-дампов.
    /// </summary>
    public static class SpiLogger
    {
        private const int MAX_DATA_LOG_LENGTH = 32;

        public static void LogTx(byte[] txData, string caller)
        {
            // Nothing is logged for an empty transfer, since there is no instruction code.
            if (txData == null || txData.Length == 0) return;
            Log("TX", txData[0], txData, caller);
        }

        public static void LogRx(byte[] rxData, byte[] txData, string caller)
        {
            if (rxData == null) return;
            // RX is labelled with the instruction byte that was sent; with no TX data the code
            // shows as 0x00.
            byte code = txData != null && txData.Length > 0 ? txData[0] : (byte)0;
            Log("RX", code, rxData, caller);
        }

        private static void Log(string direction, byte code, byte[] payload, string caller)
        {
            var msg = $"[SPI {direction}] {caller}: код=0x{code:X2}, байт={payload.Length}";
            // Exactly 32 bytes are still dumped; 33 or more give only code and length.
            if (payload.Length <= MAX_DATA_LOG_LENGTH)
                msg += ", данные=" + FormatHex(payload);
            Logger.getInstance().dbg(msg);
        }

        private static string FormatHex(byte[] data)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Bytes {0x9F, 0x01} become "0x9F 0x01".
                if (i > 0) sb.Append(' ');
                sb.Append("0x").Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
