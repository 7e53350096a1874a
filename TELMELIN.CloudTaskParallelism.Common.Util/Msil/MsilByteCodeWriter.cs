/*
 * Serialises instructions into MSIL bytes one Write at a time, and GetByteArray returns the bytes
 * collected so far. Each Write puts out the opcode's one or two bytes, then the operand. Before
 * the operand is written, its runtime type is checked against the exact type that MsilOperandInfo
 * names for the opcode, or against null when it names none. The writer owns a ByteSequenceWriter
 * and releases it in Dispose, so GetByteArray must be called before Dispose.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Msil
{
    /// <summary>
    /// Writes MSIL byte code. Helper class.
    /// 
    /// It performs basic validity checks on instructions.
    /// For example, a switch must contain the switch operand and nothing else.
    /// 
    /// Inverse of <seealso cref="MsilByteCodeReader" />.
    /// </summary>
    public sealed class MsilByteCodeWriter : IDisposable
    {
        private static MsilOpCodeInfo _opCodeInfo = new MsilOpCodeInfo();
        private static MsilOperandInfo _operandInfo = new MsilOperandInfo();

        private ByteSequenceWriter _writer;

        public MsilByteCodeWriter()
        {
            _writer = new ByteSequenceWriter();
        }

        public void Dispose()
        {
            if ( _writer != null )
            {
                _writer.Dispose();
            }
            // Setting the field to null makes a second Dispose do nothing.
            _writer = null;
        }

        /// <summary>
        /// Writes an instruction according to MSIL byte code semantics.
        /// </summary>
        public void Write( OpCode opCode, object operand )
        {
            _WriteOpCode( opCode );
            _WriteOperand( opCode, operand );
        }

        /// <summary>
        /// Returns MSIL byte code.
        /// </summary>
        public byte[] GetByteArray()
        {
            // Holds the bytes of every Write so far, in call order.
            return _writer.ToArray();
        }

        private void _WriteOpCode( OpCode opCode )
        {
            short value = opCode.Value;

            // Two-byte opcodes are written high byte first. For ceq, Value is -511 as a short:
            // shifting right gives -2, whose low byte 0xFE is written, and then -511 & 0xFF gives
            // 0x01.
            if ( opCode.Size == 2 )
            {
                _writer.WriteByte( (byte)(value >> 8) );
            }

            _writer.WriteByte( (byte)(value & 0xFF) );
        }

        private void _WriteOperand( OpCode opCode, object operand )
        {
            if ( opCode.OperandType == OperandType.InlineSwitch )
            {
                // Switch operands skip _CheckOperand and are written as a count followed by the
                // jumps, the layout MsilByteCodeReader reads back.
                _WriteSwitchOperand( (MsilSwitchOperand)operand );
                return;
            }

            Type operandType = _operandInfo.GetType( opCode.OperandType );
            // The check runs after the opcode bytes are written but before any operand byte, so a
            // mismatch throws with the opcode already in the output.
            _CheckOperand( operand, operandType );

            if ( operandType != null )
            {
                if ( operandType == typeof(int) )
                {
                    _writer.WriteInt32( (int)operand );
                }
                else if ( operandType == typeof(long) )
                {
                    _writer.WriteInt64( (long)operand );
                }
                else if ( operandType == typeof(byte) )
                {
                    _writer.WriteByte( (byte)operand );
                }
                else if ( operandType == typeof(sbyte) )
                {
                    _writer.WriteSByte( (sbyte)operand );
                }
                else if ( operandType == typeof(ushort) )
                {
                    _writer.WriteUInt16( (ushort)operand );
                }
                else if ( operandType == typeof(float) )
                {
                    _writer.WriteFloat( (float)operand );
                }
                else if ( operandType == typeof(double) )
                {
                    _writer.WriteDouble( (double)operand );
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        private void _WriteSwitchOperand( MsilSwitchOperand switchOperand )
        {
            uint numJumps = (uint)switchOperand.Jumps.Length;
            _writer.WriteUInt32( numJumps );

            for ( uint i = 0; i < numJumps; i++ )
            {
                _writer.WriteInt32( switchOperand.Jumps[i] );
            }
        }

        private void _CheckOperand( object operand, Type operandType )
        {
            if ( operandType == null )
            {
                if ( operand != null )
                {
                    throw new Exception( "No operand allowed" );
                }
            }
            else
            {
                // The match must be exact: a boxed short for an int operand, or an int for a byte
                // operand, throws instead of being converted. Tokens must be passed as int,
                // because MsilOperandInfo types them that way.
                if ( operand == null || operand.GetType() != operandType )
                {
                    throw new Exception( "Invalid operand type for opcode" );
                }
            }
        }
    }
}
