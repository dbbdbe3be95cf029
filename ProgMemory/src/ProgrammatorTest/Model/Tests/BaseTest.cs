/*
 * Gives each test the same run and stop shape. RunToEnd runs the subclass's testBody on a pool
 * thread and returns its boolean result. Break cancels the token source that RunToEnd creates,
 * which bodies can poll through cts.
 */
using lib1636_series_usb_programmator;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ProgMemory.ProgrammatorTest.Model.Tests
{
    public abstract class BaseTest : ITest
    {
        protected CancellationTokenSource cts;

        protected I1636RRxProgrammator programmator;

        public BaseTest( I1636RRxProgrammator programmator)
        {
            this.programmator = programmator;
        }

        public void Break()
        {
            cts?.Cancel();
        }

        public async Task<bool> RunToEnd()
        {
            // A new source is made for each run, so Break reaches only the latest run and does
            // nothing before the first one.
            cts = new CancellationTokenSource();
            var res = false;
            await Task.Run(() => {
                try
                {
                    res = testBody();
                }
                catch (OperationCanceledException e)
                {
                    System.Console.WriteLine("Тест завершен");
                }
            });
            // Stays false when testBody ended by OperationCanceledException; any other exception
            // propagates out of the awaited task.
            return res;
        }

        public abstract bool testBody();
    }
}
