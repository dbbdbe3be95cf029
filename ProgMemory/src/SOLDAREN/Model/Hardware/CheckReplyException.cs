/*
 * Holds the error message for an exception type that derives directly from Exception and adds no
 * other data.
 */
using System;
using ProgMemory.SOLDAREN.Model.IC;

namespace ProgMemory.SOLDAREN.Model.Hardware
{
    public class CheckReplyException : Exception
    {
        public CheckReplyException(string message)
            : base(message)
        {
        }
    }
}
