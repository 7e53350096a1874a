/*
 * An exception type that carries a message and an optional inner exception and adds no members of
 * its own.
 */
using System;
using System.Runtime.Serialization;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Exceptions
{
    [Serializable]
    public class NonDistributableException : Exception
    {
        public NonDistributableException()
        {
        }

        public NonDistributableException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Runtime deserialization of a [Serializable] exception uses this constructor to rebuild
        /// the message and inner exception.
        /// </summary>
        protected NonDistributableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public NonDistributableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
