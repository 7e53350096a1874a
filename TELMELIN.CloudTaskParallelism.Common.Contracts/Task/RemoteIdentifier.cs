/*
 * Wraps a GUID string as a serializable identifier for a submitted task package, with value
 * equality over that string.
 */
using System;
using System.Runtime.Serialization;

namespace TELMELIN.CloudTaskParallelism.Common.Contracts.Task
{
    [Serializable]
    [DataContract(Namespace = "http://cloudparallelism.example/2012/12")]
    public class RemoteIdentifier
    {
        [DataMember]
        public string GUID { get; set; }

        /// <summary>
        /// Returns false for null or non-RemoteIdentifier arguments; two identifiers whose GUIDs
        /// are both null compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is RemoteIdentifier && ((RemoteIdentifier) obj).GUID == this.GUID;
        }

        /// <summary>
        /// Throws when GUID is null, so an identifier needs its GUID set before use as a hashed
        /// key.
        /// </summary>
        public override int GetHashCode()
        {
            return GUID.GetHashCode();
        }
        
        public override string ToString()
        {
            return string.Format("RemoteIdentifier({0})", GUID);
        }
    }

    

}
