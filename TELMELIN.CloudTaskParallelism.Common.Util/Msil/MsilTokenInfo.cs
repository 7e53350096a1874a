/*
 * Tells which kind of metadata, string, type, method or field, the 4-byte token operand of an
 * opcode names, and returns None for any opcode not listed. MsilByteCodeReader returns these
 * tokens as bare ints, and this lookup tells which ints are tokens and of what kind. An opcode
 * whose int operand isn't a token, such as ldc.i4, gives None.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
namespace TELMELIN.CloudTaskParallelism.Common.Util.Msil
{
    public class MsilTokenInfo
    {
        /// <summary>
        /// OpCode values compare by their opcode value, so opcodes decoded through MsilOpCodeInfo
        /// find their entries here. Newobj counts as Method: its token names a constructor, which
        /// MsilByteCodeGenerator emits through its ConstructorInfo branch.
        /// </summary>
        private IDictionary<OpCode, MsilTokenType> _opCodeToTokenType = new Dictionary<OpCode, MsilTokenType>()
        {
            { OpCodes.Ldstr, MsilTokenType.String },
            { OpCodes.Constrained, MsilTokenType.Type },
            { OpCodes.Newarr, MsilTokenType.Type },
            { OpCodes.Box, MsilTokenType.Type },
            { OpCodes.Unbox, MsilTokenType.Type },
            { OpCodes.Unbox_Any, MsilTokenType.Type },
            { OpCodes.Castclass, MsilTokenType.Type },
            { OpCodes.Cpobj, MsilTokenType.Type },
            { OpCodes.Initobj, MsilTokenType.Type },
            { OpCodes.Isinst, MsilTokenType.Type },
            { OpCodes.Ldelem, MsilTokenType.Type },
            { OpCodes.Ldelema, MsilTokenType.Type },
            { OpCodes.Stelem, MsilTokenType.Type },
            { OpCodes.Ldobj, MsilTokenType.Type },
            { OpCodes.Stobj, MsilTokenType.Type },
            { OpCodes.Mkrefany, MsilTokenType.Type },
            { OpCodes.Refanyval, MsilTokenType.Type },
            { OpCodes.Sizeof, MsilTokenType.Type },
            // The token of typeof; a field or method token here fails to resolve as a type.
            { OpCodes.Ldtoken, MsilTokenType.Type },
            { OpCodes.Newobj, MsilTokenType.Method },
            { OpCodes.Jmp, MsilTokenType.Method },
            { OpCodes.Ldftn, MsilTokenType.Method },
            { OpCodes.Call, MsilTokenType.Method },
            { OpCodes.Callvirt, MsilTokenType.Method },
            { OpCodes.Ldvirtftn, MsilTokenType.Method },
            { OpCodes.Ldfld, MsilTokenType.Field },
            { OpCodes.Ldflda, MsilTokenType.Field },
            { OpCodes.Ldsfld, MsilTokenType.Field },
            { OpCodes.Ldsflda, MsilTokenType.Field },
            { OpCodes.Stfld, MsilTokenType.Field },
            { OpCodes.Stsfld, MsilTokenType.Field }
        };

        public MsilTokenType GetTokenType( OpCode opCode )
        {
            // Opcodes absent from the map, such as calli or ldc.i4, fall through to None.
            if ( _opCodeToTokenType.ContainsKey( opCode ) )
            {
                return _opCodeToTokenType[opCode];
            }
            else
            {
                return MsilTokenType.None;
            }
        }
    }
}
