/*
 * Carries a status code from the chip driver to listeners, with an optional payload: a byte, the
 * received data or a verification mismatch list. GetMessage turns the code into a user-facing
 * Russian message by indexing a parallel string array. The enum order and the array order must
 * therefore stay in step.
 */
using System.Collections.Generic;

namespace Fenbevel
{
    /// <summary>
    /// Параметры для передачи информации об ошибках вместе с событиями
    /// </summary>
    public class MessageEventParams
    {
        /// <summary>
        /// Коды событий
        /// </summary>
        public enum Codes
        {
            /// <summary>
            /// Numbering starts at 1, so each code's value is its position in this list; for
            /// example, IC_NOT_DETECTED is 11 and maps to Messages[11]. Adding or reordering codes
            /// must be mirrored in Messages.
            /// </summary>
            SECTOR_READ_ERROR=1, SECTOR_WRITE_ERROR, USB_FAIL_ERROR, CODE_LASTPARAM_ERROR, WRITE_ERROR, POWER_SUPPLY_ERROR, COMMAND_FAIL, UNSUPPORTED_PROGRAMMATOR,
            PROGRAMMATOR_DETECTED, PROGRAMMATOR_DISCONNECTED, IC_NOT_DETECTED,
            IC_WRITTING_START, IC_WRITTING_FAIL, IC_WRITTING_DONE,
            IC_ERASE_START, IC_ERASE_FAIL, IC_ERASE_DONE,
            IC_READING_START, IC_READING_FAIL, IC_READING_DONE,
            IC_VERIFY_START, IC_VERIFY_FAIL, IC_VERIFY_DONE,
            START_BREAK, BREAK_DONE,
            ERR_1_BIT_ERASE_MEMORY, ERR_BYTE_RES, ERR_DFT0, ERR_HALT_PROC, ERR_NOT_WAIT_ERASE_FINISH, ERR_OPEN_FOR_BYTE_RES, ERR_WR_DENIED
        }
        /// <summary>
        /// Index 0 is a blank placeholder so that Messages[(int)Code] lines up with codes starting
        /// at 1; 32 texts follow, one for each of the 32 codes.
        /// </summary>
        private string[] Messages = {    "",
                                         "Ошибка чтения USB.",
                                         "Ошибка записи USB.",
                                         "Сбой USB.",
                                         "Ошибка кода или параметра последней команды.",
                                         "Ошибка записи или превышение времени выполнения операции.",
                                         "Нет напряжения питания.",
                                         "Команда не выполнена.",
                                         "Подключенный программатор не поддерживается.",
                                         "Программатор подключен.",
                                         "Программатор отключен.",
                                         "Микросхема не определена.",
                                         "Запись...",
                                         "Ошибка записи.",
                                         "Запись завершена.",
                                         "Стирание...",
                                         "Ошибка стирания.",
                                         "Стирание выполнено.",
                                         "Чтение...",
                                         "Ошибка чтения.",
                                         "Чтение выполнено.",
                                         "Верификация...",
                                         "Ошибка верификации.",
                                         "Верификация выполнена.",
                                         "Отмена действия...",
                                         "Действие отменено.",
                                         "Ошибка стирания: в памяти остались биты в 0.",
                                         "Ошибка сброса байта.",
                                         "Ошибка DFT0.",
                                         "Процесс остановлен.",
                                         "Не дождались окончания стирания.",
                                         "Ошибка открытия доступа для сброса байта.",
                                         "Запись запрещена."};

        /// <summary>
        /// Each constructor sets Code plus at most one payload, and the others keep their defaults.
        /// For example, an IC_READING_DONE event has RCVD_BYTES set but verifyList null.
        /// </summary>
        public Codes Code;
        public byte byteParam;
        /// <summary>
        /// Only the constructor can set this; it holds the array passed by the reader.
        /// </summary>
        public byte[] RCVD_BYTES { get; private set; }
        public List<VerifyError> verifyList;

        public MessageEventParams(Codes code)
        {
            this.Code = code;
        }
        public MessageEventParams(Codes code, byte byteparam)
        {
            this.Code = code;
            this.byteParam = byteparam;
        }

        public MessageEventParams(Codes code, byte[] rcvdbytes)
        {
            this.Code = code;
            this.RCVD_BYTES = rcvdbytes;
        }

        public MessageEventParams(Codes code, List<VerifyError> verifylist)
        {
            this.Code = code;
            this.verifyList = verifylist;
        }

        /// <summary>
        /// Defined for every Codes member; an integer cast to Codes outside 0 to 32 would index
        /// past the array and throw.
        /// </summary>
        public string GetMessage()
        {
            return Messages[(int)Code];
        }
    }
}
