/*
 * Collects instructions in order through NewInstruction and writes them into an ILGenerator
 * through EmitCode. Before emitting, EmitCode turns the byte-distance jumps of each switch into
 * labels. It walks the instruction list, adding up the byte size each instruction would take, to
 * find the instruction each jump lands on, then gives that instruction a label that is marked just
 * before it is emitted. Operands can be reflection objects, strings, a MsilSwitchOperand, or plain
 * numbers that match the opcode's operand type in MsilOperandInfo.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace TELMELIN.CloudTaskParallelism.Common.Util.Msil
{
    /// <summary>
    /// Generates MSIL instructions. Specialized to handle switches.
    /// </summary>
    public class MsilByteCodeGenerator
    {
        private static MsilOperandInfo _operandInfo = new MsilOperandInfo();

        private class _Instruction {
            private OpCode _opCode;
            private object _operand;

            public _Instruction( OpCode opCode, object operand )
            {
                _opCode = opCode;
                _operand = operand;
            }

            public OpCode OpCode
            {
                get { return _opCode; }
            }

            public object Operand
            {
                get { return _operand; }
            }

            /// <summary>
            /// Set before emission, and only on switch instructions, with one label per jump in the
            /// same order.
            /// </summary>
            public Label[] TargetLabels { get; set; }
            /// <summary>
            /// Set on each instruction that a switch jump lands on; several jumps to the same
            /// instruction share one label.
            /// </summary>
            public Label? SourceLabel { get; set; }
        }

        private IList<_Instruction> _instructionList = new List<_Instruction>();

        /// <summary>
        /// The list order is the emission order, and switch jumps are measured in bytes over this
        /// list. So every instruction between a switch and its targets must be added, with operand
        /// types whose sizes match the byte code the jumps came from.
        /// </summary>
        public void NewInstruction( OpCode opCode, object operand )
        {
            _instructionList.Add( new _Instruction( opCode, operand ) );
        }

        public void EmitCode( ILGenerator ilGenerator )
        {
            // Labels must exist before emission, because a switch can jump forward to an
            // instruction that hasn't been emitted yet.
            _FixLabels( ilGenerator );
            _EmitInstructionList( ilGenerator );
        }

        private void _FixLabels( ILGenerator ilGenerator )
        {
            for ( int i = 0; i < _instructionList.Count; i++ )
            {
                _Instruction instruction = _instructionList[i];

                if ( instruction.OpCode.OperandType == OperandType.InlineSwitch )
                {
                    MsilSwitchOperand operand = (MsilSwitchOperand) instruction.Operand;
                    Label[] switchTargets = new Label[operand.Jumps.Length];

                    for ( int j = 0; j < operand.Jumps.Length; j++ )
                    {
                        switchTargets[j] = _GetTargetLabel( ilGenerator, i, operand.Jumps[j] );
                    }

                    instruction.TargetLabels = switchTargets;
                }
            }    
        }

        private Label _GetTargetLabel( ILGenerator ilGenerator, int sourceInstrIndex, int jumpDistance )
        {
            // Jump distances count from the start of the instruction after the switch, so the walk
            // starts there.
            int nextInstrIndex = sourceInstrIndex + 1;

            if ( jumpDistance > 0 )
            {
                // Example: with a 5-byte ldc.i4 right after the switch, a jump of 5 subtracts 5
                // and reaches 0 at the instruction after it, which gets the label. A jump of 3
                // overshoots to -2 and throws below.
                while ( jumpDistance > 0 )
                {
                    jumpDistance -= _GetInstructionSize( _instructionList[nextInstrIndex] );
                    nextInstrIndex++;
                }
            }
            else
            {
                // Careful with while, in case jump distance is 0, then the next instruction should get the label
                while ( jumpDistance < 0 )
                {
                    // A backward jump steps back before adding, so a jump equal to minus the
                    // switch's own size lands on the switch itself.
                    nextInstrIndex--;
                    jumpDistance += _GetInstructionSize( _instructionList[nextInstrIndex] );
                }
            }

            if ( jumpDistance == 0 )
            {
                _Instruction targetInstruction = _instructionList[ nextInstrIndex ];
                if ( ! targetInstruction.SourceLabel.HasValue )
                {
                    targetInstruction.SourceLabel = ilGenerator.DefineLabel();
                }

                return targetInstruction.SourceLabel.Value;
            }

            throw new Exception( "Invalid branch distance" );
        }

        private int _GetInstructionSize(_Instruction instruction)
        {
            if ( instruction.OpCode.OperandType == OperandType.InlineSwitch )
            {
                MsilSwitchOperand operand = (MsilSwitchOperand)instruction.Operand;
                // A switch takes the opcode byte, a 4-byte count and 4 bytes per jump; for
                // example, three jumps give 1 + 4 + 12 = 17 bytes.
                return instruction.OpCode.Size + 4 + 4 * operand.Jumps.Length;
            }
            else
            {
                // Token operands count as 4 bytes even when the instruction holds a MethodInfo or
                // another reflection object, because the size depends only on the operand type.
                return instruction.OpCode.Size + _operandInfo.GetSize( instruction.OpCode.OperandType );
            }
        }

        private void _EmitInstructionList( ILGenerator ilGenerator )
        {
            foreach ( var instruction in _instructionList )
            {
                _EmitInstruction( ilGenerator, instruction );
            }
        }

        private void _EmitInstruction( ILGenerator ilGenerator, _Instruction instruction )
        {
            if ( instruction.SourceLabel != null )
            {
                ilGenerator.MarkLabel( instruction.SourceLabel.Value );
            }

            var opCode = instruction.OpCode;
            var operand = instruction.Operand;

            // Reflection objects and strings are matched by runtime type first, so an operand
            // already held as one of them uses the matching Emit overload. A token still held as
            // an int falls through to the int case.
            if ( operand is MethodInfo )
            {
                ilGenerator.Emit( opCode, (MethodInfo)operand );
            }
            else if ( operand is ConstructorInfo )
            {
                ilGenerator.Emit( opCode, (ConstructorInfo)operand );
            }
            else if ( operand is Type )
            {
                ilGenerator.Emit( opCode, (Type)operand );
            }
            else if ( operand is FieldInfo )
            {
                ilGenerator.Emit( opCode, (FieldInfo)operand );
            }
            else if ( operand is string )
            {
                ilGenerator.Emit( opCode, (string)operand );
            }
            else if ( operand is MsilSwitchOperand )
            {
                // Uses the labels resolved before emission, not the raw distances in the operand.
                ilGenerator.Emit( opCode, instruction.TargetLabels );
            }
            else
            {
                // The operand's boxed type must be exactly the type MsilOperandInfo gives, because
                // each cast below unboxes only that type.
                Type operandType = _operandInfo.GetType( opCode.OperandType );

                if ( operandType == null )
                {
                    ilGenerator.Emit( opCode );
                }
                else if ( operandType == typeof(int) )
                {
                    ilGenerator.Emit( opCode, (int)operand );
                }
                else if ( operandType == typeof(long) )
                {
                    ilGenerator.Emit( opCode, (long)operand );
                }
                else if ( operandType == typeof(byte) )
                {
                    ilGenerator.Emit( opCode, (byte)operand );
                }
                else if ( operandType == typeof(sbyte) )
                {
                    ilGenerator.Emit( opCode, (sbyte)operand );
                }
                else if ( operandType == typeof(ushort) )
                {
                    // ILGenerator takes a 2-byte operand only as a short.
                    ilGenerator.Emit( opCode, (short)(ushort)operand );
                }
                else if ( operandType == typeof(float) )
                {
                    ilGenerator.Emit( opCode, (float)operand );
                }
                else if ( operandType == typeof(double) )
                {
                    ilGenerator.Emit( opCode, (double)operand );
                }
                else
                {
                    throw new NotImplementedException("Operand type not supported");
                }
            }
        }
    }
}
