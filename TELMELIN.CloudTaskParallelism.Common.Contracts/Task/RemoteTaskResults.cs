/*
 * Response returned by AwaitTasks, pairing a package status with a list of result byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TELMELIN.CloudTaskParallelism.Common.Contracts.Task
{
    [Serializable]
    [DataContract(Namespace = "http://cloudparallelism.example/2012/12")]
    public class RemoteTaskResults
    {
        /// <summary>
        /// Reads as Undefined when never set, since that is the enum's zero value.
        /// </summary>
        [DataMember]
        public RemoteTaskStatus Status { get; set; }

        [DataMember]
        public List<byte[]> Results { get; set; }
    }
}
