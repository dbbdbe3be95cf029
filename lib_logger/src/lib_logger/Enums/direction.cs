/*
 * Marks whether a logged message is input or output.
 */
namespace lib_logger
{
    public enum direction
    {
        input,
        output
    }
}
