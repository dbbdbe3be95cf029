/*
 * Gives every test a fresh, isolated board bench. Reset makes a new temporary folder and makes it
 * the current directory, so relative file names used by the code under test land there. It also
 * clears every fault flag and points both benches at that folder. Flags should go through Set,
 * which writes both the native and the managed environment. The flags, the folder and the current
 * directory are process-wide, which is why the assembly turns off test parallelization. LogPrinter
 * and SyncProgress capture log lines and progress reports for the asserts.
 */
using lib_logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProgMemory.Tests
{
    /// <summary>
    /// Настройки стенда (stubs/kernel32, stubs/FTD2XX_NET): переменные окружения, которые читают стенды,
    /// и своя папка для содержимого микросхем у каждого теста.
    /// </summary>
    public static class Board
    {
        [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc")] private static extern int unsetenv(string name);

        public static string Dir { get; private set; }

        public static void Reset()
        {
            // A new GUID per call keeps chip files written by one test out of the next test's
            // folder.
            Dir = Path.Combine(Path.GetTempPath(), "progmemory-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            foreach (var name in new[] { "FENBEVEL_DRIVE", "FENBEVEL_NO_3V3", "FENBEVEL_5576RT1", "FENBEVEL_PP5_STUCK", "FENBEVEL_EMPTY",
                                         "FT232H_ABSENT", "FT232H_BUSY", "FT232H_NO_3V3", "FT232H_SHORT_5V" })
                Set(name, null);
            Set("FENBEVEL_DIR", Dir);
            Set("FT232H_DIR", Dir);
        }

        // getenv стенда kernel32 не видит Environment.SetEnvironmentVariable, поэтому и туда, и туда
        public static void Set(string name, string value)
        {
            // A null value removes the variable from both environments; overwrite 1 replaces any
            // value left by an earlier Set.
            if (value == null) unsetenv(name); else setenv(name, value, 1);
            Environment.SetEnvironmentVariable(name, value);
        }

        public static string File(string name) => Path.Combine(Dir, name);
    }

    // строки лога, как их получает принтер
    public class LogPrinter : ILogPrinter
    {
        public List<(string text, direction dir, type type)> Lines = new List<(string, direction, type)>();
        /// <summary>
        /// The lock lets operations that print from background threads add lines while a test
        /// searches them through Has, which takes the same lock.
        /// </summary>
        public void print(string text, direction dir, type type) { lock (Lines) Lines.Add((text, dir, type)); }
        public void clear() => Lines.Clear();
        public bool Has(type type, string text) { lock (Lines) return Lines.Exists(l => l.type == type && l.text.Contains(text)); }
    }

    // вызывает обработчик сразу, в потоке операции
    public class SyncProgress<T> : IProgress<T>
    {
        readonly Action<T> action;
        public SyncProgress(Action<T> action) { this.action = action; }
        public void Report(T value) => action(value);
    }
}
