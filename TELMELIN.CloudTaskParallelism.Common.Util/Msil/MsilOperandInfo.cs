using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Msil
{
    /// <summary>
    /// Maintains the size and the underlying .NET-level type for data types
    /// that occur as an operand in some MSIL instruction.
    /// </summary>
    public class MsilOperandInfo
    {
        /// <summary>
        /// OperandType values not registered here, such as InlineSwitch, throw on lookup; switch is
        /// sized and read separately.
        /// </summary>
        private IDictionary<OperandType, Type> _operandTypes = new Dictionary<OperandType, Type>();
        private IDictionary<OperandType, int> _operandSizes = new Dictionary<OperandType, int>();

        public MsilOperandInfo()
        {
            _Register( OperandType.InlineNone, null, 0 );
            _Register( OperandType.InlineI, typeof(int), 4 );
            _Register( OperandType.InlineI8, typeof(long), 8 );
            _Register( OperandType.ShortInlineI, typeof(sbyte), 1 );
            _Register( OperandType.InlineR, typeof(double), 8 );
            _Register( OperandType.ShortInlineR, typeof(float), 4 );
            // Metadata tokens and long branch offsets are carried as raw 4-byte ints, local and
            // argument indexes as unsigned 2-byte and 1-byte ones.
            _Register( OperandType.InlineString, typeof(int), 4 );
            _Register( OperandType.InlineMethod, typeof(int), 4 );
            _Register( OperandType.InlineType, typeof(int), 4 );
            _Register( OperandType.InlineField, typeof(int), 4 );
            _Register( OperandType.InlineTok, typeof(int), 4 );
            _Register( OperandType.InlineVar, typeof(ushort), 2 );
            _Register( OperandType.ShortInlineVar, typeof(byte), 1 );
            _Register( OperandType.InlineBrTarget, typeof(int), 4 );
            // Short branch offsets are signed single bytes.
            _Register( OperandType.ShortInlineBrTarget, typeof(sbyte), 1 );
        }

        /// <summary>
        /// Add throws if one operand type is registered twice.
        /// </summary>
        private void _Register( OperandType operandType, Type type, int size )
        {
            _operandTypes.Add( operandType, type );
            _operandSizes.Add( operandType, size );
        }

        public Type GetType( OperandType operandType )
        {
            return _operandTypes[operandType];
        }

        public int GetSize( OperandType operandType )
        {
            return _operandSizes[operandType];
        }
    }
}
