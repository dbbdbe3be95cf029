/*
 * Provides one shared logger that passes each message to a static ILogPrinter, tagged with a
 * direction and a type. The printer is set through getInstance; until then, or if null is passed,
 * every call prints nothing. Debug output needs showDbg, and byte arrays also need showArr; both
 * are false by default.
 */
namespace lib_logger
{
    public class Logger : ILog
    {
        private static Logger instance = null;
        private static ILogPrinter printer = null;
        
        public static Logger getInstance(ILogPrinter _printer)
        { 
            
            // Runs on every call, so a later call replaces the printer that the existing instance
            // uses.
            printer = _printer;

            if (instance == null)
            {
                instance = new Logger();
            }

            return instance;
        }

        public static Logger getInstance()
        {
            if (instance == null)
            {
                instance = new Logger();
            }

            return instance;
        }    

        private Logger()
        {

        }

        private string getHexString(byte[] buf)
        {
            string str = "";

            foreach(byte b in buf)
            {
                // Each byte becomes a space plus 0x and two uppercase hex digits, e.g. {10, 255}
                // gives " 0x0A 0xFF".
                str = str + " 0x" + b.ToString("X2");
            }

            return str;
        }

        public bool showDbg { get; set; }
        public bool showArr { get; set; }
       
        public void clear()
        {
            printer?.clear();
        }

        public void dbg(string text)
        {
            if (showDbg)
            {
                printer?.print(text, direction.output, type.dbg);
            }
        }

        public void dbg(string text, byte[] arr)
        {
            // Both flags must be set; showArr alone prints nothing.
            if(showDbg && showArr)
            {
                string str = text + " " + getHexString(arr);
                printer?.print(str, direction.output, type.dbg);
            }

        }

        public void err(string text)
        {
            printer?.print(text, direction.output, type.err);
        }

        /// <summary>
        /// Only infi marks text as input (&lt;&lt;); the other methods mark output.
        /// </summary>
        public void infi(string text)
        {
            printer?.print(text, direction.input, type.inf);
        }

        public void info(string text)
        {
            printer?.print(text, direction.output, type.inf);
        }

        public void warn(string text)
        {
            printer?.print(text, direction.output, type.warn);
        }

        public void ok(string text)
        {
            printer?.print(text, direction.output, type.ok);
        }
    }
}
