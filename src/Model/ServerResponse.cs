using System.Runtime.Serialization;

namespace DranoNia.AutoUpdate.Model
{
    /// <summary>
    /// The update feed: its Status ("OK", "Gone" or another word), the check Interval in days,
    /// an Advertisement text and the Releases.
    /// </summary>
    [DataContract]
    public class ServerResponse
    {
        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public int Interval { get; set; }

        [DataMember]
        public string Advertisement { get; set; }

        [DataMember]
        public Release[] Releases { get; set; }
    }
}
