/*
 * Generic contract for a test that produces a T asynchronously and can be stopped.
 */
using System.Threading.Tasks;

namespace ProgMemory.ELLEZA.Model.Hardware.testing
{
    public interface ITesting<T>
    {
        Task<T> getResultAsync();
        void stop();
    }
}
