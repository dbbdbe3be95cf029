/*
 * Polls checkReplyIsOk every 500 ms and passes as soon as it returns false, with no timeout and no
 * cancellation check in the loop.
 */
using Fenbevel;
using System.Threading;

namespace ProgMemory.ProgrammatorTest.Model.Tests
{
    class _3_3v_lost_test : BaseTest
    {
        public _3_3v_lost_test(lib1636_series_usb_programmator.I1636RRxProgrammator programmator):base(programmator) { }

        public override bool testBody()
        {
            while (programmator.checkReplyIsOk())
            {
                Thread.Sleep(500);
            }
            return true;
        }

    }
}
