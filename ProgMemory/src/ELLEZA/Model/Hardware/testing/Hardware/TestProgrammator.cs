using lib_logger;

namespace ProgMemory.ELLEZA.Model.Hardware.testing.Hardware
{
    /// <summary>
    /// Программатор 1636РР6 для испытаний микросхемы с отключением питания (Test1636PP6)
    /// </summary>
    public class TestProgrammator : Programmator1636RR6, ITestProgrammator
    {
        /// <summary>
        /// Adds nothing to Programmator1636RR6. ITestProgrammator is met by the inherited members.
        /// </summary>
        public TestProgrammator(ILog log) : base(log)
        {
        }
    }
}
