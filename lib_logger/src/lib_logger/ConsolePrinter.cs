/*
 * Writes each log message to the console, marked << for input or >> for output.
 */
using System;

namespace lib_logger
{
    public class ConsolePrinter : ILogPrinter
    {
        public void clear()
        {
            Console.Clear();
        }

        public void print(string text, direction dir, type type)
        {
            string d = dir == direction.input ? "<<" : ">>";
            // Only dbg gets a label, so other types start with a space, e.g. " >> hello".
            string t = type == type.dbg ? "DBG" : "";

            Console.WriteLine($"{t} {d} {text}");
        }
    }
}
