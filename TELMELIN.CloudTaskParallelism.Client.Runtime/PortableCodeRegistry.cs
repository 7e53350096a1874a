/*
 * Caches, per MethodInfo, the portable code bytes and the DataDescriptor produced by a single
 * CodeExternalizer, so each method is converted once however many tasks use it. Both getters lock
 * the instance and register the method on first use, which keeps the two dictionaries filled with
 * the same keys.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableCode;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;

namespace TELMELIN.CloudTaskParallelism.Client.Runtime {
    internal class PortableCodeRegistry {
        private IDictionary<MethodInfo, Byte[]> _portableCode = new Dictionary<MethodInfo, Byte[]>();
        private IDictionary<MethodInfo, DataDescriptor> _dataDescriptors = new Dictionary<MethodInfo, DataDescriptor>();

        internal Byte[] GetPortableCode (MethodInfo methodInfo) {
            lock (this) {
                _RegisterMethod(methodInfo);
                return _portableCode[methodInfo];
            }
        }

        internal DataDescriptor GetDataDescriptor (MethodInfo methodInfo) {
            lock (this) {
                _RegisterMethod(methodInfo);
                return _dataDescriptors[methodInfo];
            }
        }

        /// <summary>
        /// Checking only _portableCode is enough because both dictionaries are filled together
        /// under the same lock.
        /// </summary>
        private void _RegisterMethod (MethodInfo methodInfo) {
            if (!_portableCode.ContainsKey(methodInfo)) {
                CodeExternalizer codeExternalizer = new CodeExternalizer(methodInfo);

                _portableCode.Add(methodInfo, codeExternalizer.PortableCode);
                _dataDescriptors.Add(methodInfo, codeExternalizer.DataDescriptor);
            }
        }
    }
}
