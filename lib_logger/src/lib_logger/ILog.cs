/*
 * Declares the logging calls: a debug switch, a byte-array switch, one method per message kind,
 * and clear.
 */
namespace lib_logger
{
    public interface ILog
    {
        bool showDbg { get; set; }
        bool showArr { get; set; }

        void  dbg(string text);
        void  dbg(string text, byte[] buf);
        void infi(string text);
        void info(string text);
        void  err(string err);
        void warn(string text);
         void ok(string text);
        
        void clear();
    }
}
