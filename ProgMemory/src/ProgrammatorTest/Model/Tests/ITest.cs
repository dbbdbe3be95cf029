/*
 * Contract for a test that runs to completion, returns a bool result, and can be broken off.
 */
using System.Threading.Tasks;

namespace ProgMemory.ProgrammatorTest.Model.Tests
{
    public interface ITest
    {
        Task<bool> RunToEnd();
        void Break();
    }
}
