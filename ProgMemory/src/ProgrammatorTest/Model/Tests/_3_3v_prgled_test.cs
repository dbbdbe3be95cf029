/*
 * Passes when powering on in normal (not nosafe) mode succeeds; the power is left on afterwards.
 */
namespace ProgMemory.ProgrammatorTest.Model.Tests
{
    class _3_3v_prgled_test : BaseTest
    {
        public _3_3v_prgled_test( lib1636_series_usb_programmator.I1636RRxProgrammator programmator):base(programmator) { }

        public override bool testBody()
        {
            return programmator.TogglePower(true, false);
        }
    }
}
