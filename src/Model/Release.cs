using System.Runtime.Serialization;

namespace DranoNia.AutoUpdate.Model
{
    /// <summary>
    /// One release of the update feed. VersionNumber and CreationTime stay text, as the feed
    /// listener parses them itself.
    /// </summary>
    [DataContract]
    public class Release
    {
        [DataMember]
        public string VersionNumber { get; set; }

        [DataMember]
        public string CreationTime { get; set; }

        [DataMember]
        public string DownloadURL { get; set; }
    }
}
