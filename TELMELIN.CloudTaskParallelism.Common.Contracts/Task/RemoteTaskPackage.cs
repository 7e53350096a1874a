/*
 * Describes the work sent to StartTasks. CodeList holds code blobs as raw bytes, and TaskList
 * holds tasks that each carry a CodeIndex integer and their own input bytes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TELMELIN.CloudTaskParallelism.Common.Contracts.Task
{
    [Serializable]
    [DataContract(Namespace = "http://cloudparallelism.example/2012/12")]
    public class RemoteTaskPackage
    {
        [DataMember]
        public List<byte[]> CodeList { get; set; }
        [DataMember]
        public List<RemoteTask> TaskList { get; set; }
    }

    [Serializable]
    [DataContract(Namespace = "http://cloudparallelism.example/2012/12")]
    public class RemoteTask
    {
        /// <summary>
        /// A plain integer; this contract does no range checking on it.
        /// </summary>
        [DataMember]
        public int CodeIndex { get; set; }
        [DataMember]
        public byte[] InputData { get; set; }
       
    }

}
