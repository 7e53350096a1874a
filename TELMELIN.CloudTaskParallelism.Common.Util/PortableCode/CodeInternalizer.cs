/*
 * Rebuilds classes from a compressed portable code inside a new run-only dynamic assembly, then
 * returns the created types, fields and methods at the indexes the portable code used for them.
 * The constructor does all the work. It decompresses the input, then reads the string, type,
 * field, method and code sections in that fixed order, because each later section refers to
 * earlier entries by index. Bodies are emitted only after every method is defined, so a body can
 * call any method in the list. Finally the types are created and their members looked up again,
 * and the first method becomes the task method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TELMELIN.CloudTaskParallelism.Common.Util.Compression;
using TELMELIN.CloudTaskParallelism.Common.Util.Definitions;
using TELMELIN.CloudTaskParallelism.Common.Util.Exceptions;
using TELMELIN.CloudTaskParallelism.Common.Util.Msil;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;
using TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter;

namespace TELMELIN.CloudTaskParallelism.Common.Util.PortableCode
{
    /// <summary>
    /// Inverse of <seealso cref="CodeExternalizer" />: rebuilds the classes of a portable code in a
    /// dynamic assembly of their own. The portable form carries no names, so the names are
    /// generated.
    /// </summary>
    public sealed class CodeInternalizer
    {
        /// <summary>
        /// Matches public static and instance members declared on the type itself. Every generated
        /// member is public, so one lookup finds a field or method whichever kind it was defined
        /// as.
        /// </summary>
        private const BindingFlags _DeclaredMembers = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Shared by all instances; these map negative references to predefined types and methods.
        /// </summary>
        private static PredefinedMethods _predefinedMethods = new PredefinedMethods();
        private static PredefinedTypes _predefinedTypes = new PredefinedTypes();
        /// <summary>
        /// Tells, for each opcode, which kind of token its operand carries.
        /// </summary>
        private static MsilTokenInfo _msilTokenInfo = new MsilTokenInfo();

        /// <summary>
        /// Positioned over the decompressed bytes; each _Parse method advances it, so the parse
        /// methods must run in the order the constructor calls them.
        /// </summary>
        private ByteSequenceReader _reader;
        private ModuleBuilder _moduleBuilder;
        private MethodInfo _taskMethod;
        private DataDescriptor _dataDescriptor;

        /// <summary>
        /// Types, fields and methods as they are while being built; the parameter types are kept
        /// because the created constructors are found by them.
        /// </summary>
        private IList<string> _stringList = new List<string>();
        private IList<Type> _typeList = new List<Type>();
        private IList<FieldBuilder> _fieldList = new List<FieldBuilder>();
        private IList<MethodBase> _methodList = new List<MethodBase>();
        /// <summary>
        /// Gets an entry for every method, constructor or not, so index i here always belongs to
        /// _methodList[i].
        /// </summary>
        private IList<Type[]> _parameterTypeLists = new List<Type[]>();

        public CodeInternalizer(byte[] portableCode)
        {
            // Parsing happens here, so either both properties are set or the constructor has
            // thrown.
            _ParsePortableCode(portableCode);
        }

        /// <summary>
        /// The created task method, the first in the method list.
        /// </summary>
        public MethodInfo TaskMethod
        {
            get { return _taskMethod; }
        }

        public DataDescriptor DataDescriptor
        {
            get { return _dataDescriptor; }
        }

        /// <summary>
        /// Failures surface as NonDistributableException, as in CodeExternalizer.
        /// </summary>
        private void _ParsePortableCode(byte[] portableCode)
        {
            try
            {
                // Reading past the end of the decompressed bytes throws EndOfStreamException,
                // which the catch below turns into a NonDistributableException.
                _reader = new ByteSequenceReader(ByteArrayCompression.Decompress(portableCode));

                // Each instance gets its own assembly, so the generated names Type0, Field0 and
                // Method0 cannot clash with those of another portable code.
                AssemblyBuilder assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PortableCode"), AssemblyBuilderAccess.Run);
                _moduleBuilder = assemblyBuilder.DefineDynamicModule("PortableCode");

                _ParseStringList();
                _ParseTypeList();
                _ParseFieldList();
                _ParseMethodList();
                _ParseCodeList();

                _dataDescriptor = _CreateDataDescriptor();
                // MethodList is filled in method-list order, so entry 0 is the first method read;
                // a code with no methods makes this index throw, which ends as
                // NonDistributableException.
                _taskMethod = (MethodInfo)_dataDescriptor.MethodList[0];
            }
            catch (NonDistributableException)
            {
                // Rethrown unchanged so that a precise refusal is not wrapped twice.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, such as an index past a list, a failed cast of a reference
                // that is not a class of this code, or an unknown code byte, becomes this one
                // exception type.
                throw new NonDistributableException("Internal error on code internalization", exception);
            }
        }

        private void _ParseStringList()
        {
            int count = _reader.ReadInt32();

            for (int i = 0; i < count; i++)
                _stringList.Add(_reader.ReadString());
        }

        private void _ParseTypeList()
        {
            int count = _reader.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                // A class entry becomes a public class derived from Object, named by its position,
                // e.g. the entry at index 3 becomes Type3. An array entry names its element type
                // by reference, which must be predefined (negative) or an earlier entry, because
                // later entries are not in the list yet.
                GeneralTypeCode typeCode = (GeneralTypeCode)_reader.ReadByte();

                if (typeCode == GeneralTypeCode.ClassType)
                    _typeList.Add(_moduleBuilder.DefineType(string.Format("Type{0}", i), TypeAttributes.Public | TypeAttributes.Class));
                else if (typeCode == GeneralTypeCode.ArrayType)
                    _typeList.Add(_ParseTypeRef().MakeArrayType());
                else
                    throw new NotImplementedException("Invalid type code");
            }
        }

        private void _ParseFieldList()
        {
            int count = _reader.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                // Only class types of this code are TypeBuilders; a reference to a predefined or
                // array type fails this cast.
                TypeBuilder declaringType = (TypeBuilder)_ParseTypeRef();
                // The BoolCode comes before the field type in the stream; true makes the field
                // static.
                FieldAttributes attributes = _ParseBoolCode() ? FieldAttributes.Public | FieldAttributes.Static : FieldAttributes.Public;
                Type fieldType = _ParseTypeRef();

                // The name carries the field's index, and _CreateDataDescriptor later finds the
                // field by that name.
                _fieldList.Add(declaringType.DefineField(string.Format("Field{0}", i), fieldType, attributes));
            }
        }

        private void _ParseMethodList()
        {
            int count = _reader.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                TypeBuilder declaringType = (TypeBuilder)_ParseTypeRef();
                MethodFlag methodFlag = (MethodFlag)_reader.ReadByte();

                Type[] parameterTypes = new Type[_reader.ReadInt32()];
                for (int j = 0; j < parameterTypes.Length; j++)
                    parameterTypes[j] = _ParseTypeRef();

                // The bool and return type are read for constructors too, which ignore them, so
                // the stream stays in step for the next entry.
                Type returnType = _ParseBoolCode() ? _ParseTypeRef() : typeof(void);
                // Names are unique across the whole method list, so the later lookup by name never
                // meets an overload.
                string name = string.Format("Method{0}", i);

                // Constructors get no name; they are public instance constructors with the
                // standard calling convention.
                if (methodFlag == MethodFlag.Constructor)
                    _methodList.Add(declaringType.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, parameterTypes));
                else if (methodFlag == MethodFlag.StaticMethod)
                    _methodList.Add(declaringType.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Static, returnType, parameterTypes));
                else if (methodFlag == MethodFlag.InstanceMethod)
                    _methodList.Add(declaringType.DefineMethod(name, MethodAttributes.Public, returnType, parameterTypes));
                else
                    throw new NotImplementedException("Invalid method flag");

                _parameterTypeLists.Add(parameterTypes);
            }
        }

        private void _ParseCodeList()
        {
            int count = _reader.ReadInt32();

            for (int i = 0; i < count; i++)
                _ParseMethodBody();
        }

        private void _ParseMethodBody()
        {
            // Each body names its method by index, so bodies may come in any order; a negative
            // index fails here.
            MethodBase method = _methodList[_reader.ReadInt32()];
            ILGenerator ilGenerator;
            // ConstructorBuilder and MethodBuilder each have their own GetILGenerator, so the
            // builder is cast to its kind.
            if (method is ConstructorBuilder)
                ilGenerator = ((ConstructorBuilder)method).GetILGenerator();
            else
                ilGenerator = ((MethodBuilder)method).GetILGenerator();

            // Locals are declared before any instruction, in listed order, so local n in the code
            // means the n-th declared local.
            int variableCount = _reader.ReadInt32();
            for (int i = 0; i < variableCount; i++)
                ilGenerator.DeclareLocal(_ParseTypeRef());

            int msilLength = _reader.ReadInt32();
            byte[] portableMsilCode = _reader.ReadByteArray(msilLength);

            _GenerateMsilCode(ilGenerator, portableMsilCode);
        }

        /// <summary>
        /// Every token operand is mapped back to the reflection object it stands for, so that the
        /// ILGenerator makes the tokens of this module itself.
        /// </summary>
        private void _GenerateMsilCode(ILGenerator ilGenerator, byte[] portableMsilCode)
        {
            MsilByteCodeReader reader = new MsilByteCodeReader(portableMsilCode);
            MsilByteCodeGenerator generator = new MsilByteCodeGenerator();

            while (reader.HasMore())
            {
                OpCode opCode;
                object operand;
                reader.Read(out opCode, out operand);

                // Token operands arrive as boxed int indexes and are replaced by the string, type,
                // method or field they index; the (int) unboxing needs exactly an int. Other
                // operands pass through as read.
                switch (_msilTokenInfo.GetTokenType(opCode))
                {
                    case MsilTokenType.String:
                        operand = _stringList[(int)operand];
                        break;
                    case MsilTokenType.Type:
                        operand = _ResolveTypeRef((int)operand);
                        break;
                    case MsilTokenType.Method:
                        operand = _ResolveMethodRef((int)operand);
                        break;
                    case MsilTokenType.Field:
                        // Fields have no predefined form; the index always points into the field
                        // list.
                        operand = _fieldList[(int)operand];
                        break;
                    case MsilTokenType.None:
                        break;
                    default:
                        throw new NotImplementedException();
                }

                generator.NewInstruction(opCode, operand);
            }

            // The loop only collects instructions; all of them are emitted here together.
            generator.EmitCode(ilGenerator);
        }

        /// <summary>
        /// Creates the types and lists the created types, fields and methods at the indexes of the
        /// portable code.
        /// </summary>
        private DataDescriptor _CreateDataDescriptor()
        {
            DataDescriptor dataDescriptor = new DataDescriptor();

            // CreateType runs here for each class, so the lists hold runtime types rather than
            // builders.
            foreach (Type type in _typeList)
                dataDescriptor.TypeList.Add(_GetCreatedType(type));

            foreach (FieldBuilder field in _fieldList)
                dataDescriptor.FieldList.Add(_GetCreatedType(field.DeclaringType).GetField(field.Name, _DeclaredMembers));

            for (int i = 0; i < _methodList.Count; i++)
            {
                Type createdType = _GetCreatedType(_methodList[i].DeclaringType);

                if (_methodList[i] is ConstructorBuilder)
                    dataDescriptor.MethodList.Add(createdType.GetConstructor(_DeclaredMembers, null, _parameterTypeLists[i].Select(_GetCreatedType).ToArray(), null));
                else
                    dataDescriptor.MethodList.Add(createdType.GetMethod(_methodList[i].Name, _DeclaredMembers));
            }

            return dataDescriptor;
        }

        /// <summary>
        /// CreateType returns the created type again once it has been called.
        /// </summary>
        private Type _GetCreatedType(Type type)
        {
            // An array made from a TypeBuilder is not itself a TypeBuilder, so the element type is
            // created first and the array rebuilt, recursing once per level of nesting: Type1[][]
            // becomes created Type1, then wrapped twice.
            if (type.IsArray)
                return _GetCreatedType(type.GetElementType()).MakeArrayType();

            // Reached repeatedly for one builder, once from the type list and again from field and
            // method lookups.
            if (type is TypeBuilder)
                return ((TypeBuilder)type).CreateType();

            return type;
        }

        /// <summary>
        /// Negative references are predefined types, the others indexes into the type list.
        /// </summary>
        private Type _ParseTypeRef()
        {
            return _ResolveTypeRef(_reader.ReadInt32());
        }

        private Type _ResolveTypeRef(int typeRef)
        {
            // E.g. -2 goes to the predefined types as that token, while 2 is _typeList[2]; an
            // index past the list throws.
            if (typeRef < 0)
                return _predefinedTypes.ResolveToken((PredefinedTypeToken)typeRef);

            return _typeList[typeRef];
        }

        private MethodBase _ResolveMethodRef(int methodRef)
        {
            // Non-negative indexes return builders, because the types are not created while bodies
            // are emitted.
            if (methodRef < 0)
                return _predefinedMethods.ResolveToken((PredefinedMethodToken)methodRef);

            return _methodList[methodRef];
        }

        private bool _ParseBoolCode()
        {
            // Any byte other than the True and False codes is refused.
            BoolCode code = (BoolCode)_reader.ReadByte();

            if (code == BoolCode.True)
                return true;

            if (code == BoolCode.False)
                return false;

            throw new NotImplementedException("Invalid boolean value");
        }
    }
}
