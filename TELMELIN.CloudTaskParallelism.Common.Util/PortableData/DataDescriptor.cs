using System;
using System.Collections.Generic;
using System.Reflection;

namespace TELMELIN.CloudTaskParallelism.Common.Util.PortableData
{
    /// <summary>
    /// The types, fields and methods of one portable code, each at the index the portable code and
    /// data use for it.
    /// </summary>
    public class DataDescriptor
    {
        private IList<Type> _typeList = new List<Type>();
        private IList<FieldInfo> _fieldList = new List<FieldInfo>();
        private IList<MethodBase> _methodList = new List<MethodBase>();

        public IList<Type> TypeList
        {
            get { return _typeList; }
        }

        public IList<FieldInfo> FieldList
        {
            get { return _fieldList; }
        }

        public IList<MethodBase> MethodList
        {
            get { return _methodList; }
        }
    }
}
