/*
 * Data contract holding an array of internal id strings for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace RosDLCManagement
{
    [Serializable]
    [DataContract]
    class DLCJson
    {
        [DataMember]
        public string[] m_InternalIds;
    }
}
