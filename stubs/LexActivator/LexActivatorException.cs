// Stand-in for Cryptlex's LexActivator package (its licensing server always refuses here).
// A real Windows build references Cryptlex's LexActivator package instead of this project.

using System;

namespace Cryptlex
{
    /// <summary>Thrown by LexActivator calls that end in an error status code.</summary>
    public class LexActivatorException : Exception
    {
        /// <summary>The LexStatusCodes value of the error.</summary>
        public int Code { get; }

        public LexActivatorException(int code)
            : base("LexActivator error code " + code + ".")
        {
            Code = code;
        }
    }
}
