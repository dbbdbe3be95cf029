/*
 * Opens the programmator and powers it on, then repeats the same 14-byte SPI transfer until Break
 * cancels the run or a send fails. Afterwards it powers off and closes. The result tells only
 * whether power-on succeeded.
 */
using lib1636_series_usb_programmator;
using System;

namespace ProgMemory.ProgrammatorTest.Model.Tests
{
    public class oscillo_test : BaseTest
    {
        public oscillo_test(I1636RRxProgrammator programmator) :base(programmator) { }

        public override bool testBody()
        {
            var res = false;
            programmator.open();
            if (programmator.IsConnected)
            {
                res = programmator.TogglePower(true, false);
            }
            if (res)
            {
                var data = new byte[14];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = 0x55;
                }
                try
                {
                    // The loop exits only through an exception. Cancellation from Break throws
                    // OperationCanceledException, which the catch below swallows along with any
                    // transfer failure.
                    while (true)
                    {
                        cts?.Token.ThrowIfCancellationRequested();
                        // The cast below needs the programmator to be a Programmator1636PP5, such
                        // as _1636RR52ProgLayer; any other type throws InvalidCastException, which
                        // is swallowed and simply ends the loop.
                        var response = new byte[0];
                        ((Fenbevel.Programmator1636PP5)programmator).sendSPI(data, 0x00, ref response);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Runs after cancellation or failure alike, so the device is switched off and
                    // closed once power-on has succeeded.
                    programmator.TogglePower(false, false);
                    programmator.close();
                }
            }
            
            // True means only that power came on; the SPI transfers do not affect it.
            return res;
        }
    }
}
