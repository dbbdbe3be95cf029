/*
 * Passes when switching power on in nosafe mode fails and the programmator raises onError by then;
 * the handler sets the flag and detaches itself.
 */
namespace ProgMemory.ProgrammatorTest.Model.Tests
{
    public class _3_3v_nosafe_test : BaseTest
    {
        private bool noUccFlag = false;

        public _3_3v_nosafe_test(lib1636_series_usb_programmator.I1636RRxProgrammator programmator):base(programmator) { }

        public override bool testBody()
        {
            noUccFlag = false;
            // Removing before adding keeps at most one subscription from this test when it is
            // rerun.
            programmator.onError -= Programmator_onError;
            programmator.onError += Programmator_onError;
            // The flag is read only after TogglePower returns, so the result counts only errors
            // raised synchronously before that point.
            return ( !programmator.TogglePower(true, true) && noUccFlag );
        }

        private void Programmator_onError(object arg1, object arg2)
        {
            noUccFlag = true;
            programmator.onError -= Programmator_onError;
        }
    }
}
