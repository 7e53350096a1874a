using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Msil
{
    /// <summary>
    /// Maintains the mapping from integer values to <seealso cref="OpCode" />s.
    /// Determining the values cannot be done statically, just dynamically
    /// by reflection.
    /// </summary>
    internal class MsilOpCodeInfo
    {
        private Dictionary<short, OpCode> _valueToOpCode;

        /// <summary>
        /// Two-byte opcodes have negative short values, matching the sign extension produced by the
        /// reader.
        /// </summary>
        public MsilOpCodeInfo()
        {
            _valueToOpCode = new Dictionary<short, OpCode>();

            foreach ( var fieldInfo in typeof( OpCodes ).GetFields() )
            {
                if ( fieldInfo.FieldType == typeof(OpCode) )
                {
                    OpCode opCode = (OpCode)fieldInfo.GetValue(null);
                    // Add throws if two OpCodes fields share a value, which would make decoding
                    // ambiguous.
                    _valueToOpCode.Add( opCode.Value, opCode );
                }
            }
        }

        /// <summary>
        /// Unknown byte values throw KeyNotFoundException.
        /// </summary>
        public OpCode GetOpCode( short value )
        {
            return _valueToOpCode[value];
        }
    }
}
