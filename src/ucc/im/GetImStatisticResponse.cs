using System.Xml.Serialization;
using System.Text;


namespace com.siemens.symphonia.ucc.im
{
    /// <summary>
    /// Response carrying IM counts for a user: active conference sessions and participants in them.
    /// </summary>
    public class GetImStatisticResponse : UccResponse
    {
        private int numberOfActiveImSessions;
        private int numberOfActiveParticipants;

        public GetImStatisticResponse() { } // default constructor

        public GetImStatisticResponse(string requestId, string userId, int numActiveChats, int numActiveParticipants)
            : base(requestId, userId)
        {
            this.numberOfActiveImSessions = numActiveChats;
            this.numberOfActiveParticipants = numActiveParticipants;
        }

        /// <summary>
        /// Returns the number of IM conference sessions that are currently active.
        /// </summary>
        public int NumberOfActiveImSessions
        {
            get { return numberOfActiveImSessions; }
            set { numberOfActiveImSessions = value; }
        }

        /// <summary>
        /// returns the number of participants that are member of active IM conference sessions.
        /// </summary>
        public int NumberOfActiveParticipants
        {
            get { return numberOfActiveParticipants; }
            set { numberOfActiveParticipants = value; }
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The string uses the constructor parameter names numActiveChats and
            // numActiveParticipants, not the property names.
            sb.Append(base.ToString()).Append(", numActiveChats=").Append(numberOfActiveImSessions.ToString()).Append(", numActiveParticipants=").Append(numberOfActiveParticipants.ToString());
            return sb.ToString();
        }
    }
}
