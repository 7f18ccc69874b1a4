using System;

namespace Wrench_Shared
{
    /// <summary>
    /// An exception that carries a message from the message bank to the caller.
    /// </summary>
    public class NucleusException : Exception
    {
        public NucleusException(string message) : base(message)
        {
        }
    }
}
