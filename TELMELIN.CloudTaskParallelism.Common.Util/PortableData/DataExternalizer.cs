/*
 * Turns task input values, together with every object reachable from them through fields listed in
 * a DataDescriptor, into one compressed byte array laid out as DataInternalizer reads it. The
 * constructor does all the work: it gathers objects breadth-first, then writes the object list,
 * the values of each listed field, the contents of each array, and last the input values. Objects
 * are referred to by their position in the object list, and types and fields by their position in
 * the descriptor, so both ends need the same descriptor. Failures surface as
 * NonDistributableException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TELMELIN.CloudTaskParallelism.Common.Util.Definitions;
using TELMELIN.CloudTaskParallelism.Common.Util.ReaderWriter;
using TELMELIN.CloudTaskParallelism.Common.Util.Compression;
using TELMELIN.CloudTaskParallelism.Common.Util.Exceptions;

namespace TELMELIN.CloudTaskParallelism.Common.Util.PortableData
{
    public sealed class DataExternalizer : IDisposable
    {
        /// <summary>
        /// Shared by all instances; decides which types are written inline rather than as objects
        /// and gives their negative tokens.
        /// </summary>
        private static PredefinedTypes _predefinedTypes = new PredefinedTypes();

        private ByteSequenceWriter _writer = new ByteSequenceWriter();
        private DataDescriptor _dataDescriptor;
        private object[] _inputValues;
        /// <summary>
        /// Starts as the caller's objects; after construction it is the full list, and an object's
        /// position in it is the reference written to the stream.
        /// </summary>
        private IList<Object> _objectList;
        private byte[] _portableData;

        /// <summary>
        /// Starts with no known objects, so every reached object is numbered in discovery order.
        /// </summary>
        public DataExternalizer(DataDescriptor dataDescriptor, object[] valueArray)
            : this(dataDescriptor, new List<object>(), valueArray)
        {
        }

        /// <summary>
        /// Serializes at once; objects in inputObjectList stay at the front in their given order,
        /// keeping their indexes, and ObjectList then returns the extended list.
        /// </summary>
        public DataExternalizer(DataDescriptor dataDescriptor, IList<Object> inputObjectList, object[] valueArray)
        {
            _dataDescriptor = dataDescriptor;
            _inputValues = valueArray;
            _objectList = inputObjectList;
            _EmitPortableData();
        }

        public void Dispose()
        {
            if (_writer != null)
            {
                _writer.Dispose();
            }
            _writer = null;
        }

        public byte[] PortableData
        {
            get { return _portableData; }
        }

        public IList<Object> ObjectList
        {
            get { return _objectList; }
        }

        private void _EmitPortableData()
        {
            try
            {
                // The sections must come in this order, matching DataInternalizer: the reader
                // allocates every object from the first section before later sections refer to
                // them by index.
                _objectList = _CollectReachableObjects(_objectList);
                _EmitObjectList();
                _EmitFieldList();
                _EmitArrayList();
                _EmitTaskData();

                _portableData = ByteArrayCompression.Compress(_writer.ToArray());
            }
            catch (NonDistributableException)
            {
                // Already the type callers receive, so it passes through unwrapped.
                throw;
            }
            catch (Exception e)
            {
                // Everything else, including the NotImplementedException for unsupported types, is
                // wrapped with the original as inner exception.
                throw new NonDistributableException("Internal error on data externalization", e);
            }            
        }

       
        /// <summary>
        /// Breadth-first walk from the caller's objects and the non-inline input values, returning
        /// the caller's objects followed by each newly found object in the order it is dequeued.
        /// </summary>
        private IList<object> _CollectReachableObjects(IList<object> inputObjectList)
        {           
           
            // A copy, so the caller's list is left unchanged.
            IList<Object> result = new List<object>(inputObjectList);
          
            // Stops cycles; the set uses each object's own Equals, so distinct objects that
            // compare equal are visited and listed once.
            ICollection<Object> visited = new HashSet<Object>();
            Queue<Object> pendingQueue = new Queue<object>(inputObjectList);
            foreach (Object value in _inputValues)
            {
                // Null and inline values such as 5 or "abc" need no list entry.
                if ((value != null) && (!_predefinedTypes.IsDefined(value.GetType())))
                {
                    pendingQueue.Enqueue(value);
                }
            }
              
            while (pendingQueue.Count > 0)
            {
                Object current = pendingQueue.Dequeue();
                if (!visited.Contains(current))
                {
                    visited.Add(current);

                    // Caller objects already sit at the front of the result.
                    if (!inputObjectList.Contains(current))
                    {
                        result.Add(current);
                    }

                    // The exact runtime type must be in TypeList, for caller objects and arrays
                    // too: listing a base type does not admit its subclasses, and an int[] needs
                    // int[] itself listed.
                    if (!_dataDescriptor.TypeList.Contains(current.GetType()))
                    {
                        throw new NotImplementedException("Unsupported type for data externalization");
                    }

                    _CollectReferencesInsideObject(pendingQueue, current);
                }
            }

            return result;
        }

        /// <summary>
        /// Queues array elements and descriptor-listed field values that are objects; values of
        /// predefined types are skipped because they are written inline as values. Object is
        /// predefined too, but an element or field declared as object may hold any object.
        /// </summary>
        private void _CollectReferencesInsideObject(Queue<object> pendingQueue, object current)
        {
            if (current is Array)
            {
                Type elementType = current.GetType().GetElementType();
                // Arrays such as int[] or string[] hold only inline values and are not walked.
                if (!_predefinedTypes.IsDefined(elementType) || elementType == typeof(object))
                {
                    foreach (Object arrayElementValue in (Array)current)
                    {
                        if ((arrayElementValue != null) && (!_predefinedTypes.IsDefined(arrayElementValue.GetType())))
                        {
                            pendingQueue.Enqueue(arrayElementValue);
                        }
                    }
                }
            }
            // Arrays are also scanned for fields, but only fields listed in the descriptor are
            // followed, so other fields neither add objects nor are written. Matching on the
            // declaring type, as _CollectObjectsWithField does, finds the private fields of base
            // types too, which GetFields leaves out.
            foreach (FieldInfo field in _dataDescriptor.FieldList)
            {
                if (field.DeclaringType.IsInstanceOfType(current) && 
                   (!_predefinedTypes.IsDefined(field.FieldType) || field.FieldType == typeof(object)))
                {
                    Object fieldValue = field.GetValue(current);
                    if ((fieldValue != null) && (!_predefinedTypes.IsDefined(fieldValue.GetType())))
                    {
                        pendingQueue.Enqueue(fieldValue);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the count, then for each object its type token and, for an array, its length: all
        /// the reader needs to allocate an empty instance before any contents arrive.
        /// </summary>
        private void _EmitObjectList()
        {
            _writer.WriteInt32(_objectList.Count);
            foreach (Object obj in _objectList)
            {
                Type objType = obj.GetType();
                _EmitTypeRef(objType);
                if (objType.IsArray)
                {
                    // Only one length is written per array, so only one-dimensional arrays can be
                    // described.
                    if (objType.GetArrayRank() != 1)
                    {
                        throw new NotImplementedException("No multi-dimension arrays supported");
                    }
                    int length = ((Array)obj).GetLength(0);
                    _writer.WriteInt32(length);
                }
            }
        }

        private void _EmitFieldList()
        {
            _writer.WriteInt32(_dataDescriptor.FieldList.Count);
            foreach (FieldInfo field in _dataDescriptor.FieldList)
            {
                _EmitFieldData(field);
            }
        }

        /// <summary>
        /// After the field token, tag 0 marks a static field with its single value, read with a
        /// null target; tag 1 marks an instance field, followed by a count and one (object index,
        /// value) pair per listed object that has it. Two such objects give count 2 and two pairs;
        /// none gives count 0.
        /// </summary>
        private void _EmitFieldData(FieldInfo fieldInfo)
        {
            _EmitFieldRef(fieldInfo);
            
            if (fieldInfo.IsStatic)
            {
                _writer.WriteByte((byte)0);
                Object value = fieldInfo.GetValue(null);
                _EmitValue(value);
            }
            else
            {
                _writer.WriteByte((byte)1);
                IList<Object> objectsWithField = _CollectObjectsWithField(fieldInfo);
                _writer.WriteInt32(objectsWithField.Count);
                foreach (Object obj in objectsWithField)
                {
                    Object value = fieldInfo.GetValue(obj);
                    _EmitObjectRef(obj);
                    _EmitValue(value);
                }
            }
        }

        /// <summary>
        /// Picks the listed objects whose type declares or inherits the field, in object-list
        /// order.
        /// </summary>
        private IList<object> _CollectObjectsWithField(FieldInfo fieldInfo)
        {
            IList<object> objectsWithField = new List<object>();
            foreach (Object obj in _objectList)
            {
                if (fieldInfo.DeclaringType.IsInstanceOfType(obj))
                {
                    objectsWithField.Add(obj);
                }
            }
            return objectsWithField;
        }

        private void _EmitArrayList()
        {
             // Arrays appear in object-list order; no lengths are written here, as the object list
             // already carried them.
             IList<Array> arrayObjects = _CollectArrayObjects();
            _writer.WriteInt32(arrayObjects.Count);
            foreach (Array array in arrayObjects)
            {
                _EmitArrayData(array);                
            }
        }

        private IList<Array> _CollectArrayObjects()
        {
            IList<Array> arrayObjects = new List<Array>();
            foreach (Object obj in _objectList)
            {
                Type objType = obj.GetType();
                if (objType.IsArray)
                {
                    if (objType.GetArrayRank() != 1)
                    {
                        throw new NotImplementedException("Multi-dimension arrays not supported");
                    }
                    arrayObjects.Add((Array)obj);
                }
            }
            return arrayObjects;
        }

        /// <summary>
        /// Writes the array's object index, then each element through _EmitValue: an int[] {3, 4}
        /// gives its index, then the Int tag with 3 and the Int tag with 4.
        /// </summary>
        private void _EmitArrayData(Array array)
        {
            _EmitObjectRef(array);                        
            for (int i = 0; i < array.GetLength(0); i++)
            {
                Object element = array.GetValue(i);
                _EmitValue(element);
            }
        }

        /// <summary>
        /// Written last: the count and the input values in their original order, inline or as
        /// object indexes.
        /// </summary>
        private void _EmitTaskData()
        {
            _writer.WriteInt32(_inputValues.Length);
            foreach (Object value in _inputValues)
            {  
                _EmitValue(value);
            }
        }

        /// <summary>
        /// Predefined types get their negative token, others their TypeList position, so the sign
        /// tells the reader which table to use; a type at position 2 is written as 2.
        /// </summary>
        private void _EmitTypeRef(Type type)
        {
            Int32 typeToken;
            if (_predefinedTypes.IsDefined(type))
            {
                typeToken = (Int32)_predefinedTypes.ResolveType(type);
            }
            else
            {
                typeToken = _dataDescriptor.TypeList.IndexOf(type);
                if (typeToken == -1)
                {
                    throw new Exception("Undefined type");
                }
            }
             _writer.WriteInt32(typeToken);
        }

        /// <summary>
        /// Callers pass only objects taken from _objectList, so the index is never -1.
        /// </summary>
        private void _EmitObjectRef(Object obj)
        {
            _writer.WriteInt32(_objectList.IndexOf(obj));
        }
        
        private void _EmitFieldRef(FieldInfo fieldInfo)
        {
            int fieldToken = _dataDescriptor.FieldList.IndexOf(fieldInfo);
            if (fieldToken == -1)
            {
                throw new Exception("Undefined field");
            }
            _writer.WriteInt32(fieldToken);
        }

        /// <summary>
        /// Null and the primitive and string types checked below become a ValueCode tag followed by
        /// the raw value; anything else becomes the ObjectValue tag and its object-list index. For
        /// example 7 is the Int tag then WriteInt32(7), and a listed object at index 3 is
        /// ObjectValue then 3.
        /// </summary>
        private void _EmitValue(Object value)
        {
            if (value == null)
            {
                _writer.WriteByte((byte)ValueCode.Null);
                return;
            }
            if (value is Boolean)
            {
                _writer.WriteByte((byte)ValueCode.Bool);
                _writer.WriteByte((byte)_GetBoolCode((bool)value));
                return;
            }
            if (value is byte)
            {
                _writer.WriteByte((byte)ValueCode.Byte);
                _writer.WriteByte((byte)value);
                return;
            }
            if (value is char)
            {
                _writer.WriteByte((byte)ValueCode.Char);
                _writer.WriteChar((char)value);
                return;
            }
            if (value is short)
            {
                _writer.WriteByte((byte)ValueCode.Short);
                _writer.WriteInt16((short)value);
                return;
            }
            if (value is int)
            {
                _writer.WriteByte((byte)ValueCode.Int);
                _writer.WriteInt32((int)value);
                return;
            }
            if (value is long)
            {
                _writer.WriteByte((byte)ValueCode.Long);
                _writer.WriteInt64((long)value);
                return;
            }
            if (value is float)
            {
                _writer.WriteByte((byte)ValueCode.Float);
                _writer.WriteFloat((float)value);
                return;
            }
            if (value is double)
            {
                _writer.WriteByte((byte)ValueCode.Double);
                _writer.WriteDouble((double)value);
                return;
            }
            if (value is string)
            {
                _writer.WriteByte((byte)ValueCode.String);
                _writer.WriteString((string)value);
                return;
            }

            // Reference values must have been collected; otherwise the exception below is wrapped
            // by _EmitPortableData.
            int objRef = _objectList.IndexOf(value);
            if (objRef < 0)
            {
                throw new Exception("Object instance not defined");
            }
            _writer.WriteByte((byte)ValueCode.ObjectValue);
            _writer.WriteInt32(objRef);
        }

        private BoolCode _GetBoolCode(bool value)
        {
            if (value)
            {
                return BoolCode.True;
            }
            return BoolCode.False;
        }
    }
}
