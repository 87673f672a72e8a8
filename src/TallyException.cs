/*
 * An exception type that carries only a message.
 */
using System;

namespace Zaltavio
{
    public class TallyException : Exception
    {
        public TallyException(string m) : base(m) { }
    }
}
