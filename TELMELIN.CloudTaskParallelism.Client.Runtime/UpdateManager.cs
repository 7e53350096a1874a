/*
 * Merges the outcome of remote execution back into the caller's own objects. For each task,
 * PerformUpdateForTask pairs the input objects captured when arguments were externalized with the
 * deserialized result objects by position, then copies changed array elements, descriptor-listed
 * fields and static fields onto the originals. References that point at result objects are swapped
 * for their input counterparts, so callers see their own instances rather than copies. One
 * instance is meant to serve a whole batch, so the records of which locations were already written
 * persist across tasks and let a second, conflicting write be detected and reported as a data
 * race.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;

namespace TELMELIN.CloudTaskParallelism.Client.Runtime {
    internal class UpdateManager {
        private IList<Object> _resultObjectList;
        private IList<Object> _inputObjectList;
        private DataDescriptor _dataDescriptor;

        /// <summary>
        /// For each original object, the fields written so far in this batch mapped to the value
        /// each write replaced.
        /// </summary>
        private IDictionary<Object, IDictionary<FieldInfo, Object>> _updatedObjectFields = new Dictionary<Object, IDictionary<FieldInfo, Object>>();
        /// <summary>
        /// Element indices already written per original array; only positions are kept, because
        /// comparisons use the snapshots below.
        /// </summary>
        private IDictionary<Object, ICollection<Int32>> _updatedArrayElements = new Dictionary<Object, ICollection<Int32>>();
        /// <summary>
        /// Static fields written so far in this batch mapped to the value each write replaced.
        /// </summary>
        private IDictionary<FieldInfo, Object> _updatedStaticFields = new Dictionary<FieldInfo, Object>();
        /// <summary>
        /// Copy of each top-level array as it was before the first task of the batch touched it.
        /// </summary>
        private IDictionary<Object, Array> _initialArraySnapshots = new Dictionary<Object, Array>();

        public void PerformUpdateForTask (IList<Object> resultObjectList, IList<Object> inputObjectList, IDictionary<FieldInfo, Object> staticValues, DataDescriptor dataDescriptor) {
            _resultObjectList = resultObjectList;
            _inputObjectList = inputObjectList;
            _dataDescriptor = dataDescriptor;

            // Check for sanity: the returned chain must have the same or greater length.
            if (_inputObjectList.Count > _resultObjectList.Count) {
                throw new Exception("Invalid result object list: object amount mismatch");
            }

            // Must run before any element is written, so the snapshot reflects the array before
            // this task's changes.
            _CreateInitialArraySnapshots();

            // Update each object in _inputObjectList using the corresponding counterpart in _resultObjectList.
            for (Int32 i = 0; i < _inputObjectList.Count; i++) {
                Object updatedObject = _resultObjectList[i];
                Object originalObject = _inputObjectList[i];

                _UpdateSingleObject(updatedObject, originalObject);
            }

            _UpdateStaticValues(staticValues);
        }

        // Helper for updating an array.

        private void _CreateInitialArraySnapshots () {
            foreach (Object topLevelObject in _inputObjectList) {
                if (topLevelObject is Array) {
                    // An array already seen by an earlier task keeps its first snapshot, so later
                    // tasks are compared with the pre-batch contents rather than with values an
                    // earlier task wrote. The clone is shallow: element objects are shared.
                    if (!_initialArraySnapshots.ContainsKey(topLevelObject)) {
                        Array topLevelArray = (Array)topLevelObject;

                        Array topLevelArrayClone = (Array)topLevelArray.Clone();
                        _initialArraySnapshots.Add(topLevelObject, topLevelArrayClone);
                    }
                }
            }
        }

        // Helpers for updating static fields.

        private void _UpdateStaticValues (IDictionary<FieldInfo, Object> staticValues) {
            foreach (KeyValuePair<FieldInfo,Object> p in staticValues) {
                FieldInfo fieldInfo = p.Key;
                // A null target is used because the field is static.
                Object originalValue = fieldInfo.GetValue(null);

                Object updateValue = p.Value;
                updateValue = FixupResultReference(updateValue);

                // A static is only written and registered when its value differs, so two tasks
                // writing the same value do not count as a race. A task that left it returns the
                // value the first write of the batch replaced.
                if (!_ExactlyEqual(updateValue, originalValue) && !_IsReplacedStaticFieldValue(fieldInfo, updateValue)) {
                    // Example: static X starts at 0; task A returns 5, so X becomes 5 and 0 is
                    // recorded as replaced. Task B returning 0 left X alone and is skipped;
                    // returning 5 matches X and is skipped; returning 7 hits the record and
                    // throws.
                    if (_IsStaticFieldUpdated(fieldInfo)) {
                        throw new Exception("Data race on static field detected");
                    }

                    fieldInfo.SetValue(null, updateValue);
                    _RegisterStaticFieldUpdate(fieldInfo, originalValue);
                }
            }
        }

        private bool _IsStaticFieldUpdated (FieldInfo fieldInfo) {
            return _updatedStaticFields.ContainsKey(fieldInfo);
        }

        private bool _IsReplacedStaticFieldValue (FieldInfo fieldInfo, Object value) {
            return _IsStaticFieldUpdated(fieldInfo) && _ExactlyEqual(value, _updatedStaticFields[fieldInfo]);
        }

        private void _RegisterStaticFieldUpdate (FieldInfo fieldInfo, Object replacedValue) {
            // Guards the static registry; instance fields belong in _updatedObjectFields.
            if (!fieldInfo.IsStatic) {
                throw new Exception("Must be static field");
            }

            _updatedStaticFields.Add(fieldInfo, replacedValue);
        }

        // Helpers for updating ordinary fields.

        private void _UpdateSingleObject (Object updatedObject, Object originalObject) {
            // Positions in the two lists must hold objects of the same runtime type, otherwise the
            // pairing is invalid and the whole task update throws.
            if (updatedObject.GetType() != originalObject.GetType()) {
                throw new Exception("Invalid result object list: object type mismatch");
            }

            // Handle array objects explicitly.
            if (updatedObject is Array) {
                Array updatedArray = (Array)updatedObject;
                Array originalArray = (Array)originalObject;

                _UpdateArrayElements(updatedArray, originalArray);
                return;
            }

            _UpdateObjectFields(updatedObject, originalObject);
        }

        private void _UpdateObjectFields (Object updatedObject, Object originalObject) {
            Type type = updatedObject.GetType();

            // Static fields declared on the type are enumerated too; GetValue and SetValue ignore
            // the instance for them, so the descriptor's FieldList decides which of all these
            // fields take part.
            foreach (FieldInfo fieldInfo in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)) {
                // Ignore data items of the static first-level object, they are serialized but not used.
                if (_dataDescriptor.FieldList.Contains(fieldInfo)) {
                    Object updateValue = fieldInfo.GetValue(updatedObject);
                    updateValue = FixupResultReference(updateValue);

                    Object originalValue = fieldInfo.GetValue(originalObject);

                    // Same rule as for statics: a value equal to the current one, or to the one
                    // the first writer replaced, means this task did not change the field; any
                    // other new value on an already-written field is a conflict.
                    if (!_ExactlyEqual(updateValue, originalValue) && !_IsReplacedObjectFieldValue(originalObject, fieldInfo, updateValue)) {
                        if (_IsObjectFieldUpdated(originalObject, fieldInfo)) {
                            throw new Exception("Data race on field detected");
                        }

                        fieldInfo.SetValue(originalObject, updateValue);
                        _RegisterObjectFieldUpdate(originalObject, fieldInfo, originalValue);
                    }
                }
            }
        }

        private void _RegisterObjectFieldUpdate (Object originalObject, FieldInfo fieldInfo, Object replacedValue) {
            if (!_updatedObjectFields.ContainsKey(originalObject)) {
                _updatedObjectFields.Add(originalObject, new Dictionary<FieldInfo, Object>());
            }

            _updatedObjectFields[originalObject].Add(fieldInfo, replacedValue);
        }

        private bool _IsObjectFieldUpdated (Object originalObject, FieldInfo fieldInfo) {
            return _updatedObjectFields.ContainsKey(originalObject) && _updatedObjectFields[originalObject].ContainsKey(fieldInfo);
        }

        private bool _IsReplacedObjectFieldValue (Object originalObject, FieldInfo fieldInfo, Object value) {
            return _IsObjectFieldUpdated(originalObject, fieldInfo) && _ExactlyEqual(value, _updatedObjectFields[originalObject][fieldInfo]);
        }

        private void _UpdateArrayElements (Array updatedArray, Array originalArray) {
            // Arrays cannot be resized by the merge; a length change is rejected.
            if (updatedArray.Length != originalArray.Length) {
                throw new Exception("Different array lengths");
            }

            // Assumption: it is faster to work without loop unrolling.
            for (Int32 i = 0; i < updatedArray.Length; i++) {
                Object updateValue = updatedArray.GetValue(i);
                updateValue = FixupResultReference(updateValue);
                // Compares with the pre-batch snapshot, not the live array, which may already hold
                // another task's write. Example: arr is [1,2]; task A returns [9,2], so element 0
                // is written; task B returning [1,8] writes element 1. Unlike fields, task B
                // returning [9,2] still throws, because 9 differs from the snapshot and element 0
                // is already taken.
                Array initialArraySnapshot = _initialArraySnapshots[originalArray];
                Object originalValue = initialArraySnapshot.GetValue(i);

                if (!_ExactlyEqual(updateValue, originalValue)) {
                    if (_IsArrayElementUpdated(originalArray, i)) {
                        throw new Exception("Data race inside array detected");
                    }

                    originalArray.SetValue(updateValue, i);
                    _RegisterArrayElementUpdate(originalArray, i);
                }
            }
        }

        /// <summary>
        /// A HashSet per array keeps repeated registrations of one index harmless.
        /// </summary>
        private void _RegisterArrayElementUpdate (Object originalObject, Int32 index) {
            if (!_updatedArrayElements.ContainsKey(originalObject)) {
                _updatedArrayElements.Add(originalObject, new HashSet<Int32>());
            }

            _updatedArrayElements[originalObject].Add(index);
        }

        private Boolean _IsArrayElementUpdated (Object originalObject, Int32 index) {
            return _updatedArrayElements.ContainsKey(originalObject) && _updatedArrayElements[originalObject].Contains(index);
        }

        // Helpers for equality.

        private Boolean _ExactlyEqual (Object x, Object y) {
            // Primitives, other boxed structs and strings are compared by value; everything else
            // by reference.
            if (x == null || x.GetType().IsValueType || x is String) {
                // Object.Equals handles a null y and compares boxed values by content, so two
                // separate boxes holding 5 count as equal.
                return Object.Equals(x, y);
            }

            return x == y;
        }

        // Helpers for substituting mutated arguments.

        internal Object FixupResultReference (Object updateValue) {
            // Result object i stands for input object i. Example: results [r0, r1, r2] with inputs
            // [o0, o1] turn r1 into o1, while r2, created remotely, stays as is. Values not found
            // in the result list are returned unchanged.
            Int32 index = _resultObjectList.IndexOf(updateValue);

            if (index >= 0 && index < _inputObjectList.Count) {
                updateValue = _inputObjectList[index];
            }

            return updateValue;
        }
    }
}
