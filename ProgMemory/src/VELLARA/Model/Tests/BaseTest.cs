/*
 * Base for hardware tests: RunToEnd runs the subclass's testBody on a thread-pool task with a
 * fresh cancellation source, and Break cancels it, which only has effect if testBody observes
 * cts.Token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ProgMemory.VELLARA.Model.Tests;

public abstract class BaseTest : ITest
{
    protected CancellationTokenSource cts;

    protected Ft232DeviceModel device;

    public BaseTest(Ft232DeviceModel device)
    {
        this.device = device;
    }

    public void Break()
    {
        cts?.Cancel();
    }

    /// <summary>
    /// A cancellation exception is caught and yields false; other exceptions propagate through the
    /// await to the caller.
    /// </summary>
    public async Task<bool> RunToEnd()
    {
        cts = new CancellationTokenSource();

        bool res = false;
        await Task.Run(() =>
        {
            try
            {
                res = testBody();
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Тест завершен");
            }
        });

        return res;
    }

    public abstract bool testBody();
}
