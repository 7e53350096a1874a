/*
 * Turns a task method and every non-predefined method it can reach into a compressed byte stream,
 * plus a descriptor of the types, fields and methods that stream uses. All the work runs in the
 * constructor. First a worklist walk over IL collects strings, types, fields and methods into four
 * ordered lists. Then the writer emits those lists as sections and rewrites each method's IL so
 * that metadata tokens become list positions or predefined codes. Collection has to finish before
 * writing starts, because every reference written is an index into a finished list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TELMELIN.CloudTaskParallelism.Common.Util.Compression;
using TELMELIN.CloudTaskParallelism.Common.Util.DataStructures;
using TELMELIN.CloudTaskParallelism.Common.Util.Definitions;
using TELMELIN.CloudTaskParallelism.Common.Util.Exceptions;
using TELMELIN.CloudTaskParallelism.Common.Util.Msil;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;
using TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter;

namespace TELMELIN.CloudTaskParallelism.Common.Util.PortableCode
{
    public sealed class CodeExternalizer : IDisposable
    {
        /// <summary>
        /// These three tables are static, so every instance shares them. Methods and types they
        /// define are never collected or written, and references to them are encoded with the
        /// tables' own codes instead of list positions.
        /// </summary>
        private static PredefinedMethods _predefinedMethods = new PredefinedMethods();
        private static PredefinedTypes _predefinedTypes = new PredefinedTypes();
        private static MsilTokenInfo _msilTokenInfo = new MsilTokenInfo();

        /// <summary>
        /// Holds the uncompressed stream. Dispose releases it, but PortableCode and DataDescriptor
        /// keep their values afterwards.
        /// </summary>
        private ByteSequenceWriter _writer;
        private MethodInfo _taskMethod;
        private byte[] _portableCode;
        private DataDescriptor _dataDescriptor;

        /// <summary>
        /// Everything happens here, so a constructed instance already holds both results; otherwise
        /// construction has thrown a NonDistributableException.
        /// </summary>
        public CodeExternalizer(MethodInfo taskMethod)
        {
            _writer = new ByteSequenceWriter();

            _taskMethod = taskMethod;
            _EmitPortableCode();
        }

        public void Dispose()
        {
            // A second call finds the writer already null and does nothing.
            if (_writer != null)
                _writer.Dispose();

            _writer = null;
        }

        public byte[] PortableCode
        {
            get { return _portableCode; }
        }

        public DataDescriptor DataDescriptor
        {
            get { return _dataDescriptor; }
        }

        private void _EmitPortableCode()
        {
            try
            {
                _CollectReachableCode(_taskMethod);

                // Sections are written as strings, types, fields, method declarations and then
                // method bodies, and each section begins with its element count.
                _GenerateStringList(_stringList);
                _GenerateTypeList(_typeList);
                _GenerateFieldList(_fieldList);
                _GenerateMethodList(_methodList);
                // The method list is written twice: first as declarations, then as bodies whose
                // rewritten IL refers to methods by their positions in that same list.
                _GenerateCodeList(_methodList);

                _dataDescriptor = _CreateDataDescriptor();

                // Compression covers the finished stream as a whole, so the writer must be
                // complete at this point.
                byte[] plainPortableCode = _writer.ToArray();
                _portableCode = ByteArrayCompression.Compress(plainPortableCode);
            }
            catch(NonDistributableException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new NonDistributableException("Internal error on code externalization", exception);
            }
        }

        /// <summary>
        /// Lists the reflection objects in the same order as the written sections, so position n in
        /// each descriptor list matches index n used in the portable code.
        /// </summary>
        private DataDescriptor _CreateDataDescriptor()
        {
            DataDescriptor dataDescriptor = new DataDescriptor();

            foreach (_TypeItem typeItem in _typeList)
                dataDescriptor.TypeList.Add(typeItem.Key);

            foreach (_FieldItem fieldItem in _fieldList)
                dataDescriptor.FieldList.Add(fieldItem.Key);

            foreach (_MethodItem methodItem in _methodList)
                dataDescriptor.MethodList.Add(methodItem.Key);

            return dataDescriptor;
        }
        
        /// <summary>
        /// Breadth-first walk: called methods found in IL are queued instead of being collected
        /// recursively. The queue may hold duplicates; _CollectMethod skips anything already
        /// collected, so recursive and mutually recursive calls still let the loop end.
        /// </summary>
        private void _CollectReachableCode(MethodInfo methodInfo)
        {
            IList<MethodBase> unresolvedMethods = new List<MethodBase>();

            _CollectMethod(methodInfo, unresolvedMethods);

            while (unresolvedMethods.Count > 0)
            {
                MethodBase method = unresolvedMethods[0];
                unresolvedMethods.RemoveAt(0);
                _CollectMethod(method, unresolvedMethods);
            }
        }

        private void _CollectMethod(MethodBase methodBase, IList<MethodBase> unresolvedMethods)
        {
            if (_methodList.Contains(methodBase))
                return;

            // Predefined methods are neither collected nor scanned; calls to them are written
            // later with their predefined code.
            if (_predefinedMethods.IsDefined(methodBase))
                return;

            // The item is added before its body is scanned, so if the body calls this same method,
            // the queued call hits the Contains check on its turn and stops there.
            _MethodItem methodItem = new _MethodItem(methodBase);
            _methodList.Add(methodItem);

            _CollectType(methodBase.DeclaringType);

            foreach (ParameterInfo parameterInfo in methodBase.GetParameters())
            {
                _ParameterItem parameterItem = new _ParameterItem(parameterInfo);
                methodItem.ParameterList.Add(parameterItem);

                _CollectType(parameterInfo.ParameterType);
            }

            if (methodBase is MethodInfo)
            {
                MethodInfo methodInfo = (MethodInfo)methodBase;
                if (methodInfo.ReturnType != typeof(void))
                    _CollectType(methodInfo.ReturnType);
            }

            // GetMethodBody returns null for methods without IL, such as abstract or extern ones.
            // Such code cannot be carried, so the whole task is rejected.
            MethodBody methodBody = methodBase.GetMethodBody();

            if (methodBody == null)
                throw new NonDistributableException(string.Format("Method code cannot be externalized: {0}::{1}", methodBase.DeclaringType, methodBase));

            // Locals are kept in reflection's order, and this list is written unchanged ahead of
            // the method's body.
            foreach (LocalVariableInfo localVariableInfo in methodBody.LocalVariables)
            {
                _VariableItem variableItem = new _VariableItem(localVariableInfo);
                methodItem.VariableList.Add(variableItem);
                _CollectType(localVariableInfo.LocalType);
            }

            byte[] byteCode = methodBody.GetILAsByteArray();

            // The IL is scanned here only to discover references; it is read again and rewritten
            // during generation.
            _CollectInByteCode(methodItem, byteCode, unresolvedMethods);
        }

        private void _CollectType(Type type)
        {
            if (_typeList.Contains(type))
                return;

            if (_predefinedTypes.IsDefined(type))
                return;

            // An array's element type is collected first, so Foo[] adds Foo and then Foo[], and
            // jagged arrays recurse through each level. When the element type is predefined, only
            // the array itself is added.
            if (type.IsArray)
                _CollectType(type.GetElementType());

            _TypeItem typeItem = new _TypeItem(type);
            _typeList.Add(typeItem);
        }

        private void _CollectInByteCode(_MethodItem methodItem, byte[] byteCode, IList<MethodBase> unresolvedMethods)
        {
            // Tokens only have meaning inside the module that holds the method, so every operand
            // is resolved against that module.
            Module module = methodItem.Key.Module;

            MsilByteCodeReader reader = new MsilByteCodeReader(byteCode);

            while (reader.HasMore())
            {
                OpCode localOpCode;
                object localOperand;
                reader.Read(out localOpCode, out localOperand);

                // Only the opcode's token kind matters here; operands of opcodes classed as None
                // are skipped.
                MsilTokenType tokenType = _msilTokenInfo.GetTokenType(localOpCode);

                switch (tokenType)
                {
                    case MsilTokenType.String:
                        {
                            int stringToken = (int)localOperand;
                            string stringValue = module.ResolveString(stringToken);

                            // Strings are deduplicated by value, so two ldstr instructions with
                            // the same text share one entry.
                            if (!_stringList.Contains(stringValue))
                            {
                                _StringItem stringValueItem = new _StringItem(stringValue);
                                _stringList.Add(stringValueItem);
                            }
                        }
                        break;
                    case MsilTokenType.Type:
                        {
                            int typeToken = (int)localOperand;
                            Type typeOperand = module.ResolveType(typeToken);
                            _CollectType(typeOperand);
                        }
                        break;
                    case MsilTokenType.Method:
                        {
                            int methodToken = (int)localOperand;
                            MethodBase methodOperand = module.ResolveMethod(methodToken);

                            // Referenced methods are only queued here; predefined ones are dropped
                            // at once and never enter the queue.
                            if (!_predefinedMethods.IsDefined(methodOperand))
                                unresolvedMethods.Add(methodOperand);
                        }
                        break;
                    case MsilTokenType.Field:
                        {
                            int fieldToken = (int)localOperand;
                            FieldInfo fieldInfo = module.ResolveField(fieldToken);
                            // Fields are collected at once, together with their declaring type and
                            // field type.
                            _CollectField(fieldInfo);
                        }
                        break;
                    case MsilTokenType.None:
                        break;
                    default:
                        // Any token kind outside these five cases aborts externalization, because
                        // the outer catch wraps it.
                        throw new NotImplementedException();
                }
            }
        }
        
        private void _CollectField(FieldInfo fieldInfo)
        {
            if (_fieldList.Contains(fieldInfo))
                return;

            _FieldItem fieldItem = new _FieldItem(fieldInfo);
            _fieldList.Add(fieldItem);

            _CollectType(fieldInfo.DeclaringType);
            _CollectType(fieldInfo.FieldType);
        }


        private void _GenerateStringList(IList<_StringItem> stringList)
        {
            // A string's position in this section is the operand its ldstr receives after
            // patching.
            _writer.WriteInt32(stringList.Count);

            foreach (_StringItem stringItem in stringList)
            {
                string stringValue = stringItem.Key;
                _writer.WriteString(stringValue);
            }
        }

        private void _GenerateTypeList(IList<_TypeItem> typeList)
        {
            _writer.WriteInt32(typeList.Count);

            foreach (_TypeItem typeItem in typeList)
            {
                Type type = typeItem.Key;

                if (type.IsArray)
                {
                    // Only rank-one arrays are encoded: an array marker followed by a reference to
                    // the element type.
                    if (type.GetArrayRank() != 1)
                        throw new NotImplementedException("No multi-dimension arrays supported");

                    _writer.WriteByte(GeneralTypeCode.ArrayType);
                    _GenerateTypeRef(type.GetElementType());
                }
                else if (type.IsClass && type.BaseType == typeof(Object) && type.GetInterfaces().Length == 0)
                {
                    _writer.WriteByte(GeneralTypeCode.ClassType);
                }
                else
                {
                    throw new NotImplementedException("Structs, arrays, inheritance and interfaces not supported");
                }
            }
        }

        private void _GenerateFieldList(IList<_FieldItem> fieldList)
        {
            _writer.WriteInt32(fieldList.Count);

            foreach (_FieldItem fieldItem in fieldList)
                _GenerateField(fieldItem);
        }

        /// <summary>
        /// A field record is the declaring type reference, a static flag byte and the field type
        /// reference; the field's name is not written.
        /// </summary>
        private void _GenerateField(_FieldItem fieldItem)
        {
            FieldInfo fieldInfo = fieldItem.Key;

            _GenerateTypeRef(fieldInfo.DeclaringType);
            _GenerateStaticFlag(fieldInfo.IsStatic);
            _GenerateTypeRef(fieldInfo.FieldType);
        }

        private void _GenerateStaticFlag(bool isStatic)
        {
            if (isStatic)
                _writer.WriteByte(BoolCode.True);
            else
                _writer.WriteByte(BoolCode.False);
        }


        private void _GenerateMethodList(IList<_MethodItem> methodList)
        {
            _writer.WriteInt32(methodList.Count);

            foreach (_MethodItem methodItem in methodList)
                _GenerateMethodDeclaration(methodItem);
        }

        /// <summary>
        /// A declaration record is the declaring type reference, a kind flag, the parameter count
        /// with one type reference per parameter, and a return marker with an optional type
        /// reference.
        /// </summary>
        private void _GenerateMethodDeclaration(_MethodItem methodItem)
        {
            MethodBase methodBase = methodItem.Key;
            _GenerateTypeRef(methodBase.DeclaringType);
            _GenerateMethodFlag(methodBase);
            _GenerateParameterList(methodItem.ParameterList);
            _GenerateReturnType(methodItem);
        }

        private void _GenerateMethodFlag(MethodBase methodBase)
        {
            // Constructors are tested first, so a static type initializer is also written with the
            // constructor flag.
            if (methodBase is ConstructorInfo)
                _writer.WriteByte(MethodFlag.Constructor);
            else if (methodBase.IsStatic)
                _writer.WriteByte(MethodFlag.StaticMethod);
            else
                _writer.WriteByte(MethodFlag.InstanceMethod);
        }

        private void _GenerateParameterList(IList<_ParameterItem> parameterList)
        {
            _writer.WriteInt32(parameterList.Count);

            foreach (_ParameterItem parameterItem in parameterList)
            {
                ParameterInfo parameterInfo = parameterItem.Key;
                _GenerateTypeRef(parameterInfo.ParameterType);
            }
        }

        /// <summary>
        /// Void methods and constructors get a false marker with no type. Other methods get a true
        /// marker followed by the return type reference.
        /// </summary>
        private void _GenerateReturnType(_MethodItem methodItem)
        {
            MethodBase methodBase = methodItem.Key;

            if (methodBase is MethodInfo)
            {
                MethodInfo methodInfo = (MethodInfo)methodBase;

                if (methodInfo.ReturnType == typeof(void))
                    _writer.WriteByte(BoolCode.False);
                else
                {
                    _writer.WriteByte(BoolCode.True);
                    _GenerateTypeRef(methodInfo.ReturnType);
                }
            }
            else if (methodBase is ConstructorInfo)
            {
                _writer.WriteByte(BoolCode.False);
            }
            else
            {
                throw new NotImplementedException();
            }
        }


        private void _GenerateCodeList(IList<_MethodItem> methodList)
        {
            _writer.WriteInt32(methodList.Count);

            foreach (_MethodItem methodItem in methodList)
                _GenerateMethodBody(methodItem);
        }

        /// <summary>
        /// A body record is the method's own index, its local variable types, and then its
        /// length-prefixed rewritten IL.
        /// </summary>
        private void _GenerateMethodBody(_MethodItem methodItem)
        {
            MethodBase methodBase = methodItem.Key;

            _GenerateMethodRef(methodBase);
            _GenerateVariableList(methodItem.VariableList);
            _GenerateMsilCode(methodBase);
        }

        private void _GenerateVariableList(IList<_VariableItem> variableList)
        {
            _writer.WriteInt32(variableList.Count);

            foreach (_VariableItem variableItem in variableList)
            {
                LocalVariableInfo localVariableInfo = variableItem.Key;
                _GenerateTypeRef(localVariableInfo.LocalType);
            }
        }
        

        private void _GenerateMethodRef(MethodBase methodBase)
        {
            // The list position is used directly rather than _GetMethodIndex. This works because
            // each body written belongs to a collected method, and since the loop walks
            // _methodList itself, the index equals the record's position.
            int methodIndex = _methodList.IndexOf(methodBase);
            _writer.WriteInt32(methodIndex);
        }

        private void _GenerateTypeRef(Type type)
        {
            int typeIndex = _GetTypeIndex(type);
            _writer.WriteInt32(typeIndex);
        }

        /// <summary>
        /// A type reference is either the predefined table's code for the type or the type's
        /// position in _typeList. For example, if the list holds Foo and then Foo[], a reference to
        /// Foo[] writes 1. An uncollected type raises a plain Exception, which _EmitPortableCode
        /// wraps.
        /// </summary>
        private int _GetTypeIndex(Type type)
        {
            int typeIndex;
            if (_predefinedTypes.IsDefined(type))
            {
                typeIndex = (int)_predefinedTypes.ResolveType(type);
            }
            else
            {
                if (!_typeList.Contains(type))
                    throw new Exception("Uncollected type");

                typeIndex = _typeList.IndexOf(type);
            }
            return typeIndex;
        }

        /// <summary>
        /// Follows the same scheme as _GetTypeIndex. IL method operands pass through here, so calls
        /// into predefined methods keep their predefined code.
        /// </summary>
        private int _GetMethodIndex(MethodBase method)
        {
            int methodIndex;
            if (_predefinedMethods.IsDefined(method))
            {
                methodIndex = (int)_predefinedMethods.ResolveMethod(method);
            }
            else
            {
                if (!_methodList.Contains(method))
                    throw new Exception("Uncollected method");

                methodIndex = _methodList.IndexOf(method);
            }
            return methodIndex;
        }


        private void _GenerateMsilCode(MethodBase method)
        {
            Module module = method.Module;
            // The IL is fetched from reflection again rather than kept from collection, and then
            // written as a length followed by the rewritten bytes.
            MethodBody methodBody = method.GetMethodBody();

            byte[] localMsilByteCode = methodBody.GetILAsByteArray();

            byte[] portableMsilCode = _CreatePortableMsilCode(localMsilByteCode, module);

            _writer.WriteInt32(portableMsilCode.Length);
            _writer.WriteByteArray(portableMsilCode);
        }

        /// <summary>
        /// Copies the IL one instruction at a time, replacing each metadata token operand with a
        /// portable index and passing every other operand through unchanged. For example, an ldstr
        /// whose token resolves to the third collected string is written with operand 2.
        /// </summary>
        private byte[] _CreatePortableMsilCode(byte[] localMsilByteCode, Module module)
        {
            MsilByteCodeReader reader = new MsilByteCodeReader(localMsilByteCode);
            MsilByteCodeWriter writer = new MsilByteCodeWriter();

            while (reader.HasMore())
            {
                OpCode localOpCode;
                object localOperand;
                reader.Read(out localOpCode, out localOperand);

                MsilTokenType tokenType = _msilTokenInfo.GetTokenType(localOpCode);

                switch (tokenType)
                {
                    case MsilTokenType.String:
                        localOperand = _PatchStringOperand(module, localOperand);
                        break;
                    case MsilTokenType.Type:
                        localOperand = _PatchTypeOperand(module, localOperand);
                        break;
                    case MsilTokenType.Method:
                        localOperand = _PatchMethodOperand(module, localOperand);
                        break;
                    case MsilTokenType.Field:
                        localOperand = _PatchFieldOperand(module, localOperand);
                        break;
                    case MsilTokenType.None:
                        break;
                    default:
                        throw new NotImplementedException();
                }

                writer.Write(localOpCode, localOperand);
            }

            return writer.GetByteArray();
        }

        private int _PatchMethodOperand(Module module, object operand)
        {
            int localMethodToken = (int)operand;

            MethodBase method = module.ResolveMethod(localMethodToken);

            return _GetMethodIndex(method);
        }

        private int _PatchStringOperand(Module module, object operand)
        {
            int localStringToken = (int)operand;

            string stringValue = module.ResolveString(localStringToken);
            // Strings and fields have no predefined table, so they are looked up directly in their
            // lists. The same IL was scanned during collection, so each lookup finds an entry that
            // was added then.
            return _stringList.IndexOf(stringValue);
        }

        private int _PatchTypeOperand(Module module, object operand)
        {
            int localTypeToken = (int)operand;

            Type type = module.ResolveType(localTypeToken);
            return _GetTypeIndex(type);
        }

        private int _PatchFieldOperand(Module module, object operand)
        {
            int localFieldToken = (int)operand;

            FieldInfo fieldInfo = module.ResolveField(localFieldToken);
            return _fieldList.IndexOf(fieldInfo);
        }

        #region nested items

        #region string

        /// <summary>
        /// Each item wraps the reflection object that serves as its key, which is why the Contains
        /// and IndexOf calls above take a string, Type, FieldInfo or MethodBase directly.
        /// </summary>
        private class _StringItemList : SyntaxNodeList<_StringItem, string>
        {
        }

        private class _StringItem : SyntaxNode<string>
        {
            public _StringItem(string value)
                : base(value)
            {
            }
        }

        #endregion

        #region type

        private class _TypeItemList : SyntaxNodeList<_TypeItem, Type>
        {
        }

        private class _TypeItem : SyntaxNode<Type>
        {
            public _TypeItem(Type type)
                : base(type)
            {
            }
        }

        #endregion

        #region field

        private class _FieldItemList : SyntaxNodeList<_FieldItem, FieldInfo>
        {
        }

        private class _FieldItem : SyntaxNode<FieldInfo>
        {
            public _FieldItem(FieldInfo field)
                : base(field)
            {
            }
        }

        #endregion

        #region method

        private class _MethodItemList : SyntaxNodeList<_MethodItem, MethodBase>
        {
        }

        /// <summary>
        /// Besides its method, a method item carries its parameters and locals. _CollectMethod
        /// fills them once, and they are read back when the declaration and body are written.
        /// </summary>
        private class _MethodItem : SyntaxNode<MethodBase>
        {
            public _VariableItemList VariableList
            {
                get;
                private set;
            }

            public _ParameterItemList ParameterList
            {
                get;
                private set;
            }

            public _MethodItem(MethodBase method)
                : base(method)
            {
                VariableList = new _VariableItemList();
                ParameterList = new _ParameterItemList();
            }
        }

        private class _VariableItemList : SyntaxNodeList<_VariableItem, LocalVariableInfo>
        {
        }

        private class _VariableItem : SyntaxNode<LocalVariableInfo>
        {
            public _VariableItem(LocalVariableInfo variable)
                : base(variable)
            {
            }
        }

        private class _ParameterItemList : SyntaxNodeList<_ParameterItem, ParameterInfo>
        {
        }

        private class _ParameterItem : SyntaxNode<ParameterInfo>
        {
            public _ParameterItem(ParameterInfo parameter)
                : base(parameter)
            {
            }
        }



        #endregion


        /// <summary>
        /// These lists are filled only during collection and read only during generation. An
        /// entry's position in its list is the index written for it, so entries must not be
        /// reordered or removed once collection is done.
        /// </summary>
        private _StringItemList _stringList = new _StringItemList();
        private _TypeItemList _typeList = new _TypeItemList();
        private _FieldItemList _fieldList = new _FieldItemList();
        private _MethodItemList _methodList = new _MethodItemList();

        #endregion
    }
}
