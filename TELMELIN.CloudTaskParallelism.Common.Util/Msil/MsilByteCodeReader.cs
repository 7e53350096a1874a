/*
 * Walks a byte array of MSIL one instruction at a time. Each Read takes an opcode of one or two
 * bytes, then the operand its OperandType calls for, boxed as the .NET type that MsilOperandInfo
 * assigns, so token operands come back as plain ints. Read doesn't check for the end itself, so
 * callers loop on HasMore. The byte layout, switch included, matches what MsilByteCodeWriter
 * writes.
 */
using System;
using System.Reflection.Emit;
using TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Msil
{
    /// <summary>
    /// Reads MSIL byte codes.
    /// Inverse of <seealso cref="MsilByteCodeWriter" />.
    /// </summary>
    public class MsilByteCodeReader
    {
        private static MsilOpCodeInfo _opCodeInfo = new MsilOpCodeInfo();
        private static MsilOperandInfo _operandInfo = new MsilOperandInfo();
        private ByteSequenceReader _reader;

        public MsilByteCodeReader( byte[] msilByteCode )
        {
            _reader = new ByteSequenceReader( msilByteCode );    
        }

        public void Read( out OpCode opCode, out object operand )
        {
            opCode = _ReadOpCode();
            operand = _ReadOperand( opCode );
        }

        public bool HasMore()
        {
            return ! _reader.EndOfCode;
        }

        private OpCode _ReadOpCode()
        {
            // An opcode starting with the 0xFE prefix takes a second byte. For ceq, bytes FE 01:
            // shifting gives 0xFE00, which is -512 in a short, and adding 1 gives -511, the value
            // of OpCodes.Ceq.Value as a short.
            short opCodeHead = _reader.ReadByte();

            if ( opCodeHead == 0xFE )
            {
                opCodeHead <<= 8;
                opCodeHead += _reader.ReadByte();
            }

            // An unknown opcode value makes the dictionary lookup in MsilOpCodeInfo throw.
            return _opCodeInfo.GetOpCode( opCodeHead );
        }

        private object _ReadOperand( OpCode opCode )
        {
            if ( opCode.OperandType == OperandType.InlineSwitch )
            {
                return _ReadSwitchOperand();
            }

            // InlineSig and the other operand types missing from MsilOperandInfo throw from this
            // lookup.
            Type operandType = _operandInfo.GetType( opCode.OperandType );

            if ( operandType == null )
            {
                return null;
            }
            else if ( operandType == typeof(int) )
            {
                return _reader.ReadInt32();
            }
            else if ( operandType == typeof(long) )
            {
                return _reader.ReadInt64();
            }
            else if ( operandType == typeof(byte) )
            {
                return _reader.ReadByte();
            }
            else if ( operandType == typeof(sbyte) )
            {
                return _reader.ReadSByte();
            }
            else if ( operandType == typeof(ushort) )
            {
                return _reader.ReadUInt16();
            }
            else if ( operandType == typeof(float) )
            {
                return _reader.ReadFloat();
            }
            else if ( operandType == typeof(double) )
            {
                return _reader.ReadDouble();
            }
            else
            {
                throw new NotImplementedException( "Unsupported operand type" );
            }
        }

        private MsilSwitchOperand _ReadSwitchOperand()
        {
            // The count is read unsigned, then each jump as a signed 4-byte distance, so a switch
            // with n targets takes 4 + 4n operand bytes.
            uint numJumps = _reader.ReadUInt32();
            int[] jumps = new int[numJumps];

            for ( uint i = 0; i < numJumps; i++ )
            {
                jumps[i] = _reader.ReadInt32();
            }

            return new MsilSwitchOperand( jumps );
        }
    }
}
