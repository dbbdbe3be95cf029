/*
 * Output target that receives each message with its direction and type.
 */
namespace lib_logger
{
    public interface ILogPrinter
    {
        void print(string text,direction dir, type type);
        void clear();
    }
}
