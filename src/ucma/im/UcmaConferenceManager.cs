/*
 * Keeps a process-wide, in-memory registry of IM conferences per user and translates between
 * externally supplied conference ids and OCS conference ids. Conferences sit in a two-level map:
 * each user id points to a per-user map keyed by owner and OCS id joined with a hyphen. A separate
 * global map links each foreign id to its OCS id. The Add methods fill both maps, the setters and
 * getters find a conference by owner and OCS id, RemoveConference clears both entries, and the
 * counting method walks everything for statistics. Most lookups go through GetUserConferenceMap,
 * which creates an empty per-user map when the user is missing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using log4net;
using Microsoft.Rtc.Collaboration;
using com.siemens.symphonia.ucma;

namespace com.siemens.symphonia.ucma.im
{
    static class UcmaConferenceManager
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(UcmaConferenceManager).FullName);
        //userId to conferenceMap
        static SynchronizedDictionary<String, SynchronizedDictionary<String, Conference>> userMap = new SynchronizedDictionary<string, SynchronizedDictionary<string, Conference>>();
        //key: foreignConferenceId, value: ocsConferenceId
        static SynchronizedDictionary<String, String> foreignToOcsConferenceIdMap = new SynchronizedDictionary<string, string>();
        /// <summary>
        /// Marks foreign ids that this class generates for sessions received from another user,
        /// where the caller supplied no foreign id.
        /// </summary>
        const string SVR_PREFIX = "SV-";

        #region conversion
        /// <summary>
        /// Registers a conference for its owner and maps the foreign id to the OCS id if that
        /// foreign id is not mapped yet. The conference is stored even when the foreign id already
        /// maps elsewhere. So the first mapping for a foreign id wins, and a later one only leaves
        /// a debug note.
        /// </summary>
        internal static void AddConference(string foreignConferenceId, string ocsConferenceId, string ownerUserId, List<String> participantUserIds, InstantMessagingCall iCall, ConferenceInvitation invitation)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("AddConference: foreignConferenceId=" + foreignConferenceId + " ocsConferenceId=" + ocsConferenceId + "ownerUserId=" + ownerUserId + "participantUserIds=" + participantUserIds);

            // Creates the owner's map if this is the first conference seen for that user.
            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(ownerUserId);
            if (m_logger.IsDebugEnabled)
                LogStatusOfMaps(ownerUserId, conferenceMap);

            // Example: owner "u1" and OCS id "c7" give the key "u1-c7".
            String key = GetOwnerOcsConferenceKey(ownerUserId, ocsConferenceId);
            Conference conference = new Conference(foreignConferenceId, ocsConferenceId, ownerUserId, participantUserIds, iCall, invitation);
            conferenceMap.Add(key, conference);
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("AddConference: Conference added successfully - key: " + key);

            //add id mapping
            if (!foreignToOcsConferenceIdMap.ContainsKey(foreignConferenceId))
            {
                // Only a foreign id absent from the map is added; an existing entry is never
                // overwritten here.
                foreignToOcsConferenceIdMap.Add(foreignConferenceId, ocsConferenceId);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("AddConference: foreignToOcsConferenceIdMap added successfully - key: " + foreignConferenceId);
                    LogStatusOfMaps(ownerUserId, conferenceMap);
                }
            }
            else
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("AddConference: foreignToOcsConferenceIdMap not added because already exists - key: " + foreignConferenceId);
                    // Runs only with debug logging on, and only to report whether the existing
                    // mapping agrees with the new OCS id.
                    string foreignToOcsConferenceId;
                    foreignToOcsConferenceIdMap.TryGetValue(foreignConferenceId, out foreignToOcsConferenceId);
                    if (ocsConferenceId.Equals(foreignToOcsConferenceId))
                        m_logger.Debug("AddConference: foreignToOcsConferenceIdMap contains same value for the key - value: " + foreignToOcsConferenceId);
                    else
                        m_logger.Debug("AddConference: foreignToOcsConferenceIdMap contains not the same value for the key - value: " + foreignToOcsConferenceId);
                    LogStatusOfMaps(ownerUserId, conferenceMap);
                }
            }
        }

        /// <summary>
        /// Debug helper; every caller checks IsDebugEnabled before calling it.
        /// </summary>
        private static void LogStatusOfMaps(string userId, SynchronizedDictionary<String, Conference> conferenceMap)
        {
            m_logger.Debug("LogStatusOfMaps for " + userId + ": size of userMap: " + userMap.Count + " size of conferenceMap: " + conferenceMap.Count + " size of foreignToOcsConferenceIdMap: " + foreignToOcsConferenceIdMap.Count);
        }

        /// <summary>
        /// Registers, under the invitee, a conference that another user started. Since no foreign
        /// id is supplied, one is built from the inviter's key. For example, inviter "u2" and OCS
        /// id "c7" give "SV-u2-c7", while the conference itself is stored under the invitee key,
        /// such as "u1-c7".
        /// </summary>
        internal static void AddConferenceByImSessionReceived(string inviteeUserId, string inviterUserId, string ocsConferenceId, InstantMessagingCall iCall, ConferenceInvitation invitation)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("AddConferenceByImSessionReceived: inviteeUserId=" + inviteeUserId + " inviterUserId=" + inviterUserId + "ocsConferenceId=" + ocsConferenceId);

            String key = GetOwnerOcsConferenceKey(inviterUserId, ocsConferenceId);
            String foreignConferenceId = SVR_PREFIX + key;

            // Only the inviter is recorded as a participant; the invitee is stored as the owner.
            List<String> participantUserIds = new List<string>();
            participantUserIds.Add(inviterUserId);

            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(inviteeUserId);
            if (m_logger.IsDebugEnabled)
                LogStatusOfMaps(inviteeUserId, conferenceMap);

            Conference conference = new Conference(foreignConferenceId, ocsConferenceId, inviteeUserId, participantUserIds, iCall, invitation);
            // The key is rebuilt for the invitee, because the inviter's key was only needed to
            // derive the foreign id.
            key = GetOwnerOcsConferenceKey(inviteeUserId, ocsConferenceId);
            conferenceMap.Add(key, conference);
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("AddConferenceByImSessionReceived: Conference added successfully - key: " + foreignConferenceId);

            //add id mapping
            if (!foreignToOcsConferenceIdMap.ContainsKey(foreignConferenceId))
            {
                // Same first-wins rule as in AddConference: an existing mapping for this foreign
                // id is left untouched.
                foreignToOcsConferenceIdMap.Add(foreignConferenceId, ocsConferenceId);
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("AddConferenceByImSessionReceived: foreignToOcsConferenceIdMap added successfully - key: " + foreignConferenceId);
                    LogStatusOfMaps(inviteeUserId, conferenceMap);
                }
            }
            else
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.Debug("AddConference: foreignToOcsConferenceIdMap not added because already exists - key: " + foreignConferenceId);
                    string foreignToOcsConferenceId;
                    foreignToOcsConferenceIdMap.TryGetValue(foreignConferenceId, out foreignToOcsConferenceId);
                    if (ocsConferenceId.Equals(foreignToOcsConferenceId))
                        m_logger.Debug("AddConference: foreignToOcsConferenceIdMap contains same value for the key - value: " + foreignToOcsConferenceId);
                    else
                        m_logger.Debug("AddConference: foreignToOcsConferenceIdMap contains not the same value for the key - value: " + foreignToOcsConferenceId);
                    LogStatusOfMaps(inviteeUserId, conferenceMap);
                }
            }
        }

        /// <summary>
        /// Replaces the stored call of an existing conference. An unknown owner or id changes
        /// nothing, except that an empty map may be created for the owner.
        /// </summary>
        internal static void SetConferenceInstantMessagingCall(string ownerUserId, string ocsConferenceId, InstantMessagingCall imCall)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("SetConferenceInstantMessagingCall: ownerUserId=" + ownerUserId + "ocsConferenceId=" + ocsConferenceId);

            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(ownerUserId);
            String key = GetOwnerOcsConferenceKey(ownerUserId, ocsConferenceId);
            Conference conference;
            conferenceMap.TryGetValue(key, out conference);
            if (conference != null)
                conference.InstantMessageCall = imCall;
        }

        /// <summary>
        /// Removes the foreign-id mapping first, because its key is only known from the stored
        /// conference, and then removes the conference itself. Either step is skipped with a debug
        /// note if its entry is missing. The user's map stays in userMap even when it becomes
        /// empty.
        /// </summary>
        internal static void RemoveConference(string ownerUserId, string ocsConferenceId)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("RemoveConference: ownerUserId=" + ownerUserId + "ocsConferenceId=" + ocsConferenceId);

            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(ownerUserId);
            if (m_logger.IsDebugEnabled)
                LogStatusOfMaps(ownerUserId, conferenceMap);

            String key = GetOwnerOcsConferenceKey(ownerUserId, ocsConferenceId);
            Conference conference;
            conferenceMap.TryGetValue(key, out conference);
            if (conference != null)
            {
                String foreignConferenceId = conference.ForeignConferenceId;
                if (foreignToOcsConferenceIdMap.ContainsKey(foreignConferenceId))
                {
                    // Removal goes by foreign id alone, so the mapping is dropped whichever OCS id
                    // it held.
                    foreignToOcsConferenceIdMap.Remove(foreignConferenceId);
                    if (m_logger.IsDebugEnabled)
                        m_logger.Debug("RemoveConference: foreignToOcsConferenceIdMap removed successfully: key=" + foreignConferenceId);
                }
                else
                {
                    if (m_logger.IsDebugEnabled)
                        m_logger.Debug("RemoveConference: foreignToOcsConferenceIdMap removed failed - key not found: key=" + foreignConferenceId);
                }
            }
            if (conferenceMap.ContainsKey(key))
            {
                conferenceMap.Remove(key);
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("RemoveConference: Conference removed successfully: key=" + key);
            }
            else
            {
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("RemoveConference: Conference removed failed - key not found: key=" + key);
            }
            if (m_logger.IsDebugEnabled)
                LogStatusOfMaps(ownerUserId, conferenceMap);
        }


        /// <summary>
        /// Reads only the global map, so the result does not depend on ownerUserId, which is used
        /// just for logging. When nothing is mapped, whatever TryGetValue leaves in the out value
        /// is returned.
        /// </summary>
        internal static string GetOcsConferenceId(string ownerUserId, string foreignConferenceId)
        {
            String ocsConferenceId;
            foreignToOcsConferenceIdMap.TryGetValue(foreignConferenceId, out ocsConferenceId);
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("GetOcsConferenceId: ownerUserId=" + ownerUserId + "foreignConferenceId=" + foreignConferenceId + "out ocsConferenceId=" + ocsConferenceId);
            return ocsConferenceId;
        }

        /// <summary>
        /// The reverse of GetOcsConferenceId. It reads the conference stored under the owner's key
        /// instead of the global map, so it only finds conferences held by that owner, and returns
        /// null when there is none.
        /// </summary>
        internal static string GetForeignConferenceId(string ownerUserId, string ocsConferenceId)
        {
            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(ownerUserId);
            String key = GetOwnerOcsConferenceKey(ownerUserId, ocsConferenceId);
            Conference conference;
            conferenceMap.TryGetValue(key, out conference);
            if (conference != null)
            {
                String foreignConferenceId = conference.ForeignConferenceId;
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("GetForeignConferenceId: ownerUserId=" + ownerUserId + "ocsConferenceId=" + ocsConferenceId + "out foreignConferenceId=" + foreignConferenceId);
                return foreignConferenceId;
            }
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("GetForeignConferenceId: ownerUserId=" + ownerUserId + "ocsConferenceId=" + ocsConferenceId + "out foreignConferenceId=null");
            return null;
        }

        internal static InstantMessagingCall GetInstantMessagingCall(string ownerUserId, string ocsConferenceId)
        {
            // The stored call may itself be null even when the conference exists; the log tells
            // these cases apart by printing "null" as the call id.
            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(ownerUserId);
            String key = GetOwnerOcsConferenceKey(ownerUserId, ocsConferenceId);
            Conference conference;
            conferenceMap.TryGetValue(key, out conference);
            if (conference != null)
            {
                string imCallId = "";
                InstantMessagingCall imCall = conference.InstantMessageCall;
                if (imCall == null)
                    imCallId = "null";
                else
                    imCallId = imCall.CallId;
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("GetInstantMessagingCall: ownerUserId=" + ownerUserId + "ocsConferenceId=" + ocsConferenceId + "out imCallId=" + imCallId);
                return imCall;
            }
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("GetInstantMessagingCall: ownerUserId=" + ownerUserId + "ocsConferenceId=" + ocsConferenceId + "out imCallId=null");
            return null;
        }

        internal static ConferenceInvitation GetInvitation(string ownerUserId, string ocsConferenceId)
        {
            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(ownerUserId);
            String key = GetOwnerOcsConferenceKey(ownerUserId, ocsConferenceId);
            Conference conference;
            conferenceMap.TryGetValue(key, out conference);
            if (conference != null)
            {
                string inviteId = "";
                // As with the call, an existing conference may hold a null invitation. For a
                // non-null one, the conversation id is read for the log message even when debug
                // logging is off.
                ConferenceInvitation invitation = conference.Invitation;
                if (invitation == null)
                    inviteId = "null";
                else
                    inviteId = invitation.Conversation.Id;
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("GetInvitation: ownerUserId=" + ownerUserId + "ocsConferenceId=" + ocsConferenceId + "out inviteId=" + inviteId);
                return invitation;
            }
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("GetInvitation: ownerUserId=" + ownerUserId + "ocsConferenceId=" + ocsConferenceId + "out invite=null");
            return null;
        }

        /// <summary>
        /// Finds the conversation of a call by its SIP dialog call id. It scans the owner's
        /// conferences in map order and returns the first match, or null when none matches.
        /// Conferences with no call or no signaling flow are skipped.
        /// </summary>
        internal static string GetConversationIdFromCallId(string ownerUserId, string callId)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("GetConversationIdFromCallId: ownerUserId=" + ownerUserId + "callId=" + callId);

            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(ownerUserId);
            if (conferenceMap == null)
            {
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("GetConversationIdFromCallId: no conference map found");
                return null;
            }
            ICollection<Conference> conferences = conferenceMap.Values;
            foreach (Conference conf in conferences)
            {
                InstantMessagingCall imCall = conf.InstantMessageCall;
                if ((imCall != null) && (imCall.Flow != null))
                {
                    // Compares against the dialog call id from the signaling context, not against
                    // InstantMessagingCall.CallId, which GetInstantMessagingCall logs.
                    if (imCall.Flow.SignalingContext.DialogContext.CallID.Equals(callId))
                    {
                        if (m_logger.IsDebugEnabled)
                            m_logger.Debug("GetConversationIdFromCallId: found: " + imCall.Conversation.Id);
                        return imCall.Conversation.Id;
                    }
                }
                else
                {
                    if (m_logger.IsDebugEnabled)
                        m_logger.Debug("GetConversationIdFromCallId: no instant message call found");
                }
            }
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("GetConversationIdFromCallId: no conversationId found");
            return null;
        }

        /// <summary>
        /// Uses the same owner-and-id lookup as the other setters; the URI is stored only on an
        /// existing conference.
        /// </summary>
        internal static void SetConferenceUri(string ownerUserId, string conferenceId, string conferenceUri)
        {
            if (m_logger.IsDebugEnabled)
                m_logger.Debug("SetConferenceUri: ownerUserId=" + ownerUserId + "conferenceId=" + conferenceId + "conferenceUri=" + conferenceUri);
            SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(ownerUserId);
            String key = GetOwnerOcsConferenceKey(ownerUserId, conferenceId);
            Conference conference;
            conferenceMap.TryGetValue(key, out conference);
            if (conference != null)
                conference.ConferenceUri = conferenceUri;
        }

        /// <summary>
        /// Unlike GetUserConferenceMap, this creates nothing. For an unknown user it returns
        /// whatever TryGetValue leaves in the out value, so callers must handle a missing map.
        /// </summary>
        internal static SynchronizedDictionary<string, Conference> GetConferenceMap(string ownerUserId)
        {
            SynchronizedDictionary<String, Conference> conferenceMap;
            userMap.TryGetValue(ownerUserId, out conferenceMap);

            return conferenceMap;
        }

        /// <summary>
        /// Builds the per-user map key, e.g. "u1" and "c7" give "u1-c7"; the same scheme is used
        /// when storing and when looking up.
        /// </summary>
        private static string GetOwnerOcsConferenceKey(string ownerUserId, string ocsConferenceId)
        {
            return ownerUserId + "-" + ocsConferenceId;
        }

        /// <summary>
        /// Get-or-create: on a miss, an empty map is added for the user and returned, so callers
        /// never get null from here. Nothing in this class removes a user's entry, so even
        /// read-only lookups for unknown users add entries.
        /// </summary>
        private static SynchronizedDictionary<String, Conference> GetUserConferenceMap(string ownerUserId)
        {
            SynchronizedDictionary<String, Conference> conferenceMap;
            userMap.TryGetValue(ownerUserId, out conferenceMap);
            if (conferenceMap == null)
            {
                conferenceMap = new SynchronizedDictionary<string, Conference>();
                userMap.Add(ownerUserId, conferenceMap);
            }
            return conferenceMap;
        }
        #endregion

        #region oam-stuff
        /// <summary>
        /// Counts distinct OCS conference ids and distinct participant ids over all users'
        /// conferences and overwrites both ref arguments. Example: u1 holds "u1-c7" with
        /// participants [u2], and u2 holds "u2-c7" with [u1]. Conference c7 is counted once, giving
        /// 1 chat and 2 participants. An owner is counted only if it appears in some participant
        /// list.
        /// </summary>
        internal static void GetNumOfActiveChatsAndNumOfActiveParticipants(ref int numActiveChats, ref int numActiveParticipants)
        {
            List<String> activeChats = new List<String>(0);
            List<String> activeParticipants = new List<String>(0);
            if (userMap.Count > 0)
            {
                // Iterates every user, including users whose maps are empty; those add nothing.
                ICollection<String> userIds = userMap.Keys;
                foreach (String userId in userIds)
                {
                    if (m_logger.IsDebugEnabled)
                        m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: Begin userMap=" + userId);
                    // The user id comes from userMap's own keys, so this returns the existing map
                    // rather than creating one.
                    SynchronizedDictionary<String, Conference> conferenceMap = GetUserConferenceMap(userId);
                    ICollection<String> conferenceKeys = conferenceMap.Keys;
                    foreach (String confKey in conferenceKeys)
                    {
                        if (m_logger.IsDebugEnabled)
                            m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: Begin conferenceMap=" + confKey);
                        Conference conference;
                        conferenceMap.TryGetValue(confKey, out conference);
                        if (conference != null)
                        {
                            String conferenceId = conference.OcsConferenceId;
                            if (m_logger.IsDebugEnabled)
                                m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: Found conference ID=" + conferenceId);
                            // The same OCS conference held by several users, e.g. inviter and
                            // invitee, is counted only once.
                            if (!activeChats.Contains(conferenceId))
                            {
                                activeChats.Add(conferenceId);
                                if (m_logger.IsDebugEnabled)
                                    m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: conference ID added to active chats=" + conferenceId);
                            }
                            else
                            {
                                if (m_logger.IsDebugEnabled)
                                    m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: conference ID not added to active chats=" + conferenceId);
                            }

                            List<String> participants = conference.ParticipantUserIds;
                            foreach (String participant in participants)
                            {
                                if (m_logger.IsDebugEnabled)
                                    m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: Found participant=" + participant);
                                // Deduplication spans all conferences, so a user taking part in
                                // several chats is counted once.
                                if (!activeParticipants.Contains(participant))
                                {
                                    activeParticipants.Add(participant);
                                    if (m_logger.IsDebugEnabled)
                                        m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: participant added to active participants=" + participant);
                                }
                                else
                                {
                                    if (m_logger.IsDebugEnabled)
                                        m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: participant not added to active participants=" + participant);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                if (m_logger.IsDebugEnabled)
                    m_logger.Debug("GetNumOfActiveChatsAndNumOfActiveParticipants: userMap is empty");
            }
            // With an empty userMap, both counts come out as zero.
            numActiveChats = activeChats.Count;
            numActiveParticipants = activeParticipants.Count;
        }
        #endregion
    }
}
