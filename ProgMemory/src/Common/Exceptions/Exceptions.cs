/*
 * Exception types for chip read, programming and erase failures and for an operation already
 * running. Each parameterless constructor sets a fixed Russian message, and WriteException can
 * also take its own message.
 */
using System;

namespace ProgMemory.Common.Exceptions
{
    public class ReadException : Exception
    {
        public ReadException() : base("Ошибка чтения микросхемы") { }
    }

    public class WriteException : Exception
    {
        public WriteException() : base("Ошибка программирования микросхемы") { }
        public WriteException(string message) : base(message) { }
    }

    public class EraseException : Exception
    {
        public EraseException() : base("Ошибка стирания микросхемы") { }
    }

    public class IsRunningException : Exception
    {
        public IsRunningException() : base("Операция уже выполняется") { }
    }
}
