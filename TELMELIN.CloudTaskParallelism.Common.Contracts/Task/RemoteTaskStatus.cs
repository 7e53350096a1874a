/*
 * Lists the states reported in RemoteTaskResults; EnumMember makes each value serialize by name.
 */
using System;
using System.Runtime.Serialization;

namespace TELMELIN.CloudTaskParallelism.Common.Contracts.Task
{
    [Serializable]
    [DataContract(Namespace = "http://cloudparallelism.example/2012/12")]
    public enum RemoteTaskStatus
    {
        /// <summary>
        /// Declared first, so it has value 0 and is the default.
        /// </summary>
        [EnumMember]
        Undefined,
        [EnumMember]
        Running,
        [EnumMember]
        Completed,
        [EnumMember]
        Faulted
    }

 
}
