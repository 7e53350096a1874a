/*
 * Rebuilds objects and task input values from bytes written by DataExternalizer, resolving type
 * and field indexes through the same DataDescriptor. The constructor decompresses and parses in
 * the writer's section order: it allocates every object empty, fills instance fields and records
 * static values, fills arrays, reads the task values and then requires the data to be used up.
 * Because every object exists before any contents are read, references in fields and arrays,
 * cycles included, resolve by index. Static values reach the live static fields only when
 * setStaticFields is true; otherwise they are only returned in StaticValues.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter;
using TELMELIN.CloudTaskParallelism.Common.Util.Definitions;
using TELMELIN.CloudTaskParallelism.Common.Util.Compression;

namespace TELMELIN.CloudTaskParallelism.Common.Util.PortableData
{
    public class DataInternalizer
    {
        private static PredefinedTypes _predefinedTypes = new PredefinedTypes();

        private DataDescriptor _dataDescriptor;
        private ByteSequenceReader _reader;
        /// <summary>
        /// Size of the decompressed data, the upper bound for any count, as each counted item takes
        /// at least one byte.
        /// </summary>
        private int _codeLength;
        private Object[] _resultValues;
        private IList<Object> _objectList = new List<object>();
        /// <summary>
        /// Values read for static fields, at most one per field.
        /// </summary>
        private IDictionary<FieldInfo, object> _staticValues = new Dictionary<FieldInfo, object>();

        /// <summary>
        /// Everything is parsed here, so malformed data throws from this constructor.
        /// </summary>
        public DataInternalizer(DataDescriptor dataDescriptor, byte[] byteData, bool setStaticFields)
        {
            _dataDescriptor = dataDescriptor;
            byte[] code = ByteArrayCompression.Decompress(byteData);
            _codeLength = code.Length;
            _reader = new ByteSequenceReader(code);
            _ParsePortableData(setStaticFields);
        }

        public object[] ValueArray
        {
            get { return _resultValues; }
        }

        public IList<Object> ObjectList
        {
            get { return _objectList; }
        }

        public IDictionary<FieldInfo, object> StaticValues
        {
            get { return _staticValues; }
        }

        private void _ParsePortableData(bool setStaticFields)
        {
            _ParseObjectList();
            _ParseFieldList();
            _ParseArrayList();
            _resultValues = _ParseTaskData();
            // Trailing bytes after the task values mean the data does not match the expected
            // layout.
            _CheckEndOfCode();
            
            // Static fields are set only after the whole input has been checked, so a malformed
            // input changes none of them.
            if (setStaticFields)
            {
                _SetStaticValues(_staticValues);
            }
        }
        
        private void _SetStaticValues(IDictionary<FieldInfo, Object> staticValues)
        {
            foreach (KeyValuePair<FieldInfo, Object> pair in staticValues)
            {
                pair.Key.SetValue(null, pair.Value);
            }
        }

        private void _CheckEndOfCode()
        {
            if (!_reader.EndOfCode)
            {
                throw new Exception("Invalid format. Not end of code");
            }
        }

        /// <summary>
        /// Rejects negative counts and counts above the data size, so a corrupt count such as
        /// 2,000,000,000 in 100 bytes of data fails before any array of that size is allocated.
        /// </summary>
        private int _ReadCount()
        {
            int count = _reader.ReadInt32();
            if (count < 0 || count > _codeLength)
            {
                throw new Exception("Invalid format. Count out of range");
            }
            return count;
        }

        /// <summary>
        /// Valid indexes run from 0 to count - 1; with count 3, index 3 fails.
        /// </summary>
        private static void _CheckIndex(int index, int count)
        {
            if (index < 0 || index >= count)
            {
                throw new Exception("Invalid format. Reference out of range");
            }
        }

        /// <summary>
        /// Arrays are created with their length through the one-int constructor; other types come
        /// from GetUninitializedObject, which runs no constructor and leaves every field at its
        /// default until later sections fill it.
        /// </summary>
        private void _ParseObjectList()
        {            
            int objectCount = _ReadCount();
            
            for (int i = 0; i < objectCount; i++)
            {
                Type objType = _ParseTypeRef();
                if (objType.IsArray)
                {
                    int length = _ReadCount();
                    ConstructorInfo ctor =
                      objType.GetConstructor(new Type[] { typeof(int) });
                    Object uninitializedArray = ctor.Invoke(new object[] { length });
                    _objectList.Add(uninitializedArray);
                }
                else
                {
                   Object uninitializedObject = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(objType);
                   _objectList.Add(uninitializedObject);
                }
            }
        }


        private void _ParseFieldList()
        {
            int fieldCount = _ReadCount();            
            for (int i = 0; i < fieldCount; i++)
            {
                _ParseFieldData();
            }
        }

        /// <summary>
        /// Tag 0 is a static field with one value, kept in _staticValues; tag 1 is an instance
        /// field with a count of (object index, value) pairs set straight onto allocated objects.
        /// </summary>
        private void _ParseFieldData()
        {
            FieldInfo field = _ParseFieldRef();
            byte tag = _reader.ReadByte();
            if (tag == 0)
            {
                Object value = _ParseValue();
                // A field listed twice is rejected rather than overwritten.
                if (_staticValues.ContainsKey(field))
                {
                    throw new Exception("Static field has multiple values");
                }
                _staticValues.Add(field, value);
            }
            else if (tag == 1)
            {
                int countObject = _ReadCount();
                for (int i = 0; i < countObject; i++)
                {
                    Object obj = _ParseObjectRef();
                    Object value = _ParseValue();
                    // Referenced objects may still be unfilled at this point; SetValue throws if
                    // the object lacks the field or the value does not fit its type.
                    field.SetValue(obj, value);                
                }
            } 
            else
            {
                throw new NotImplementedException("Invalid field flag");
            }
        }


        private void _ParseArrayList()
        {
            int arrayCount = _ReadCount();
            for (int i = 0; i < arrayCount; i++)
            {
                _ParseArrayData();
            }
        }

        /// <summary>
        /// The length comes from the array allocated in the first section, since the writer does
        /// not repeat it here.
        /// </summary>
        private void _ParseArrayData()
        {            
            Array array = (Array)_ParseObjectRef();            
            for (int i = 0; i < array.GetLength(0); i++)
            {  
                Object value = _ParseValue();
                array.SetValue(value, i);
            }            
        }

        /// <summary>
        /// Result order is the order of the writer's input values.
        /// </summary>
        private Object[] _ParseTaskData()
        {
            int count = _ReadCount();
            Object[] result = new Object[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = _ParseValue();
            }
            return result;
        }

        /// <summary>
        /// Negative codes are predefined type tokens; others index TypeList, e.g. 2 yields
        /// TypeList[2].
        /// </summary>
        private Type _ParseTypeRef()
        {
            int typeCode = _reader.ReadInt32();
            if (typeCode < 0)
            {
                return _predefinedTypes.ResolveToken((PredefinedTypeToken)typeCode);
            }
            _CheckIndex(typeCode, _dataDescriptor.TypeList.Count);
            return _dataDescriptor.TypeList[typeCode];
        }

        private FieldInfo _ParseFieldRef()
        {
            int fieldCode = _reader.ReadInt32();
            _CheckIndex(fieldCode, _dataDescriptor.FieldList.Count);
            return _dataDescriptor.FieldList[fieldCode];
        }

        private Object _ParseObjectRef()
        {
            int objectCode = _reader.ReadInt32();
            _CheckIndex(objectCode, _objectList.Count);
            return _objectList[objectCode];
        }

        /// <summary>
        /// Mirrors _EmitValue; any tag not checked below, ObjectValue included, is read as an
        /// object index.
        /// </summary>
        private Object _ParseValue()
        {
            ValueCode code = (ValueCode)_reader.ReadByte();
            if (code == ValueCode.Null)
            {
                return null;
            }
            if (code == ValueCode.Bool)
            {
                return _ParseBoolCode();                
            }
            if (code == ValueCode.Byte)
            {
                return _reader.ReadByte();
            }            
            if (code == ValueCode.Char)
            {
                return _reader.ReadChar();
            }
            if (code == ValueCode.Short)
            {
                return _reader.ReadInt16();
            }
            if (code == ValueCode.Int)
            {
                return _reader.ReadInt32();
            }
            if (code == ValueCode.Long)
            {
                return _reader.ReadInt64();
            }
            if (code == ValueCode.Float)
            {
                return _reader.ReadFloat();
            }
            if (code == ValueCode.Double)
            {
                return _reader.ReadDouble();
            }
            if (code == ValueCode.String)
            {
                return _reader.ReadString();
            }

            return _ParseObjectRef(); 
        }

        /// <summary>
        /// Only bytes 0 and 1 are accepted.
        /// </summary>
        private bool _ParseBoolCode()
        {
            BoolCode code = (BoolCode)_reader.ReadByte();
            if (code == BoolCode.True)
            {
                return true;
            }
            if (code == BoolCode.False)
            {
                return false;
            }
            throw new NotImplementedException("Invalid boolean value");
        }
    }
}
