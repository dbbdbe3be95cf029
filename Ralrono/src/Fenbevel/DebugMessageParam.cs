/*
 * Event argument pairing a sender label with trace text; IC1636PP5 fills it with ToString() and a
 * message.
 */
using System;

namespace Fenbevel
{
    public class DebugMessageParam : EventArgs
    { 
        public string SourceClass { get; set; }

        public string Message { get; set; }

        public DebugMessageParam(string srcclas, string msg)
        {
            this.SourceClass = srcclas;
            this.Message = msg;
        }
    }
}
