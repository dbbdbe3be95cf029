/*
 * Runs a programmer through a fixed sequence on one chip: detect it, then read, erase, write the
 * bytes of the file named by the first argument, and verify against them. The run helper starts
 * each step and blocks until onMessage reports that step's done or fail code. The two handlers
 * share the done signal and the ok flag. Any failure, or any verify mismatch, ends the process
 * with exit code 1 before later steps run.
 */
using Fenbevel;
using lib_logger;
using System;
using System.IO;
using System.Threading;

// Пример работы с библиотеками: поиск программатора, чтение, стирание, запись из файла
// и верификация микросхемы 1636PP5 (Fenbevel.IC1636PP5 через Programmator1636PP5).
// Использование: Example <файл 128 Кбайт>
namespace Example
{
    class Program
    {
        static ILog log = Logger.getInstance(new ConsolePrinter());
        /// <summary>
        /// An AutoResetEvent clears itself when WaitOne returns, so each step waits for its own
        /// completion signal.
        /// </summary>
        static AutoResetEvent done = new AutoResetEvent(false);
        /// <summary>
        /// Written by onMessage before it sets done, and read by run after the wait.
        /// </summary>
        static bool ok;

        static void Main(string[] args)
        {
            var programmator = new Programmator1636PP5();
            programmator.MessageEvent += p => log.info(p.GetMessage());
            programmator.Detect();
            // Without a detected programmer, no further steps or Close run.
            if (!programmator.ISpp52Programmator)
            {
                log.err("Программатор не найден");
                Environment.Exit(1);
            }

            var ic = new IC1636PP5(programmator);
            ic.MessageEvent += onMessage;
            byte[] data = File.ReadAllBytes(args[0]);

            run(() => ic.Read(IC1636PP5.MemoryArea.ALL));
            run(() => ic.Erase(IC1636PP5.MemoryArea.ALL));
            run(() => ic.Write(IC1636PP5.MemoryArea.ALL, data));
            run(() => ic.Verify(IC1636PP5.MemoryArea.ALL, data));
            programmator.Close();
        }

        static void run(Action action)
        {
            action();
            // Blocks until onMessage handles a done or fail code; other messages do not release
            // it.
            done.WaitOne();
            if (!ok) Environment.Exit(1);
        }

        static void onMessage(MessageEventParams p)
        {
            switch (p.Code)
            {
                case MessageEventParams.Codes.IC_READING_DONE:
                    log.ok($"{p.GetMessage()} Прочитано {p.RCVD_BYTES.Length} байт");
                    ok = true; done.Set();
                    break;
                case MessageEventParams.Codes.IC_VERIFY_DONE:
                    foreach (var e in p.verifyList) log.err(e.ToString());
                    log.ok($"{p.GetMessage()} Несовпадений: {p.verifyList.Count}");
                    // For example, three mismatches log three errors, leave ok false, and exit
                    // with code 1.
                    ok = p.verifyList.Count == 0; done.Set();
                    break;
                case MessageEventParams.Codes.IC_ERASE_DONE:
                case MessageEventParams.Codes.IC_WRITTING_DONE:
                    log.ok(p.GetMessage());
                    ok = true; done.Set();
                    break;
                case MessageEventParams.Codes.IC_READING_FAIL:
                case MessageEventParams.Codes.IC_ERASE_FAIL:
                case MessageEventParams.Codes.IC_WRITTING_FAIL:
                case MessageEventParams.Codes.IC_VERIFY_FAIL:
                    log.err(p.GetMessage());
                    ok = false; done.Set();
                    break;
                // Codes that neither finish nor fail a step are only logged, so run keeps waiting.
                default:
                    log.info(p.GetMessage());
                    break;
            }
        }
    }
}
