/*
 * Kinds of log message; the console printer labels only dbg.
 */
namespace lib_logger
{
    public enum type
    {
        inf,
        err,
        warn,
        ok,
        dbg
    }
}
