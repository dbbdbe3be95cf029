/*
 * Checks how Logger maps each call to a direction and type on its ILogPrinter, and how showDbg and
 * showArr filter debug output. It also checks that a null printer is tolerated and pins the exact
 * line format of ConsolePrinter.
 */
using lib_logger;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ProgMemory.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Logger_passes_each_kind_to_the_printer_with_its_direction_and_type()
        {
            var p = new LogPrinter();
            var log = Logger.getInstance(p);
            log.showDbg = false;
            log.info("a"); log.infi("b"); log.err("c"); log.warn("d"); log.ok("e");
            // Dropped because showDbg is false, so the five lines before it are all the printer
            // receives.
            log.dbg("f");
            Assert.Equal(new[] { ("a", direction.output, type.inf), ("b", direction.input, type.inf), ("c", direction.output, type.err),
                                 ("d", direction.output, type.warn), ("e", direction.output, type.ok) }, p.Lines);
            log.clear();
            Assert.Empty(p.Lines);
        }

        [Fact]
        public void Logger_prints_debug_only_when_asked_and_arrays_only_with_showArr()
        {
            var p = new LogPrinter();
            var log = Logger.getInstance(p);
            log.showDbg = true; log.showArr = false;
            log.dbg("x");
            log.dbg("arr", new byte[] { 0xAB, 0x01 });
            log.showArr = true;
            log.dbg("arr", new byte[] { 0xAB, 0x01 });
            log.showDbg = false;
            log.dbg("y");
            log.dbg("arr", new byte[] { 0xAB });
            // Only two of the five dbg calls get through: plain text needs showDbg, and an array
            // also needs showArr. The array line is its name, two spaces, then each byte as 0xXX
            // separated by a space.
            Assert.Equal(new[] { ("x", direction.output, type.dbg), ("arr  0xAB 0x01", direction.output, type.dbg) }, p.Lines);
        }

        [Fact]
        public void Logger_without_a_printer_prints_nothing()
        {
            var log = Logger.getInstance(null);
            log.showDbg = log.showArr = true;
            // There are no asserts: the test passes as long as none of these calls throws.
            log.info("a"); log.err("b"); log.dbg("c"); log.dbg("d", new byte[1]); log.clear();
        }

        [Fact]
        public void ConsolePrinter_marks_direction_and_debug()
        {
            var old = Console.Out;
            var sw = new StringWriter();
            // Console.Out is global, so the finally restores it even if print throws.
            Console.SetOut(sw);
            try
            {
                var p = new ConsolePrinter();
                p.print("in", direction.input, type.dbg);
                p.print("out", direction.output, type.err);
            }
            finally { Console.SetOut(old); }
            Assert.Equal("DBG << in" + Environment.NewLine + " >> out" + Environment.NewLine, sw.ToString());
        }
    }
}
