/*
 * Tests for IM sessions and conferences between users who are logged in through the server-mode
 * Client. The creator sends CreateImSessionRequest and the invitee receives IncomingImSessionEvent
 * with a conference id of its own. Accepting the invitation completes the creator's pending
 * request, and each side then refers to the chat by its own id. Events are awaited with Next,
 * which can take a filter, and replies are read with Answer for a saved request id. The last test
 * calls the static UcmaConferenceManager directly to check how ids map between owner, invitee and
 * server.
 */
using System.Collections.Generic;
using System.Linq;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucc.im;
using com.siemens.symphonia.ucma.im;
using Xunit;

namespace UccProxyWS.Tests
{
    /// <summary>Chats and conferences between users of the server mode, through UccProxy and UcmaConnector.</summary>
    public class ChatTests
    {
        /// <summary>A offers a chat to B, B accepts; returns B's conference id.</summary>
        private static string Chat(Client a, Client b, string conferenceId, string msg = null, params Client[] more)
        {
            // The partners are b first, then any extra clients. Only their user ids go into the
            // request.
            List<string> partners = new[] { b }.Concat(more).Select(c => c.UserId).ToList();
            string create = a.Execute(new CreateImSessionRequest(a.UserId, partners, conferenceId, "subject", msg));
            // b takes its first pending IncomingImSessionEvent, so b must have no other invitation
            // waiting.
            IncomingImSessionEvent incoming = b.Next<IncomingImSessionEvent>();
            Assert.Equal(a.UserId, incoming.InvitingParticipant);
            b.Answer<SuccessResponse>(b.Execute(new AcceptImSessionRequest(b.UserId, incoming.ConferenceId)));
            // With extra partners, the creator's answer is left unread here and the caller has to
            // read it. With one partner, the accept is what lets the create request succeed.
            if (more.Length == 0) a.Answer<SuccessResponse>(create);
            return incoming.ConferenceId;
        }

        private static void CloseAll(params Client[] clients)
        {
            foreach (Client client in clients) client.Close();
        }

        [Fact]
        public void AcceptedChatConnectsBothAndDeliversTheFirstMessage()
        {
            Client a = Client.Login("sip:chat-a1@example.com");
            Client b = Client.Login("sip:chat-b1@example.com");
            // The first message goes with the invitation and is delivered to b only after b
            // accepts.
            string bConference = Chat(a, b, "a1-b1", "hello B");
            // Each side gets SessionYes under its own id: a under the id it chose, b under the id
            // from its invitation.
            Assert.Equal(ImStatus.SessionYes, a.Next<ImStatusEvent>(e => e.ConferenceId == "a1-b1").Status);
            Assert.Equal(ImStatus.SessionYes, b.Next<ImStatusEvent>(e => e.ConferenceId == bConference).Status);
            ReceivedMsgEvent received = b.Next<ReceivedMsgEvent>();
            Assert.Equal("hello B", received.Msg);
            Assert.Equal(a.UserId, received.ChatPartnerId);
            Assert.Equal(bConference, received.ConferenceId);
            CloseAll(a, b);
        }

        [Fact]
        public void MessagesAndComposingReachThePartner()
        {
            Client a = Client.Login("sip:chat-a2@example.com");
            Client b = Client.Login("sip:chat-b2@example.com");
            string bConference = Chat(a, b, "a2-b2");
            b.Answer<SuccessResponse>(b.Execute(new SendMsgRequest(b.UserId, bConference, "hi A")));
            // B's message reaches A under A's own id "a2-b2", so messages are routed through each
            // side's conference id.
            Assert.Equal("hi A", a.Next<ReceivedMsgEvent>(e => e.ConferenceId == "a2-b2").Msg);
            a.Answer<SuccessResponse>(a.Execute(new NotifyComposingStatusRequest(a.UserId, "a2-b2", ComposingStatus.Composing)));
            ComposingStatusEvent composing = b.Next<ComposingStatusEvent>();
            Assert.Equal(ComposingStatus.Composing, composing.ComposingStatus);
            Assert.Equal(a.UserId, composing.ChatPartnerId);
            CloseAll(a, b);
        }

        [Fact]
        public void MessageToAnUnknownConferenceGivesAnImError()
        {
            Client a = Client.Login("sip:chat-a3@example.com");
            // The request id is not read. The failure is expected as an ImErrorEvent that carries
            // the unknown conference id.
            a.Execute(new SendMsgRequest(a.UserId, "no-such-conference", "lost"));
            ImErrorEvent error = a.Next<ImErrorEvent>();
            Assert.Equal(ImError.MsgSendError, error.ErrorCode);
            Assert.Equal("no-such-conference", error.ConferenceId);
            a.Close();
        }

        [Fact]
        public void DeclinedChatFailsTheCreateRequest()
        {
            Client a = Client.Login("sip:chat-a4@example.com");
            Client b = Client.Login("sip:chat-b4@example.com");
            string create = a.Execute(new CreateImSessionRequest(a.UserId, new List<string> { b.UserId }, "a4-b4", "subject", "hello"));
            IncomingImSessionEvent incoming = b.Next<IncomingImSessionEvent>();
            b.Answer<SuccessResponse>(b.Execute(new DeclineImSessionRequest(b.UserId, incoming.ConferenceId)));
            // The invitee's decline turns the creator's pending create request into a
            // FailedResponse.
            a.Answer<FailedResponse>(create);
            CloseAll(a, b);
        }

        [Fact]
        public void ChatWithAnUnknownUserFails()
        {
            Client a = Client.Login("sip:chat-a5@example.com");
            // No partner can answer, so the create request itself must fail.
            a.Answer<FailedResponse>(a.Execute(new CreateImSessionRequest(a.UserId, new List<string> { "sip:nobody@example.com" }, "a5-x", "subject", null)));
            a.Close();
        }

        [Fact]
        public void TerminatedChatEndsForThePartner()
        {
            Client a = Client.Login("sip:chat-a6@example.com");
            Client b = Client.Login("sip:chat-b6@example.com");
            string bConference = Chat(a, b, "a6-b6");
            // b first waits for its session to come up, so the SessionNo awaited below belongs to
            // the termination.
            b.Next<ImStatusEvent>(e => e.Status == ImStatus.SessionYes);
            a.Answer<SuccessResponse>(a.Execute(new TerminateImSessionRequest(a.UserId, "a6-b6")));
            Assert.Equal(bConference, b.Next<ImStatusEvent>(e => e.Status == ImStatus.SessionNo).ConferenceId);
            CloseAll(a, b);
        }

        [Fact]
        public void CloseAllEndsEveryChat()
        {
            Client a = Client.Login("sip:chat-a7@example.com");
            Client b = Client.Login("sip:chat-b7@example.com");
            Client c = Client.Login("sip:chat-c7@example.com");
            // Closing all chats succeeds even when none are open.
            a.Answer<SuccessResponse>(a.Execute(new CloseAllOpenImSessionsRequest(a.UserId)));
            Chat(a, b, "a7-b7");
            Chat(a, c, "a7-c7");
            // The request id is kept so its answer can be read after both partners have seen their
            // sessions end.
            string closeAll = a.Execute(new CloseAllOpenImSessionsRequest(a.UserId));
            b.Next<ImStatusEvent>(e => e.Status == ImStatus.SessionNo);
            c.Next<ImStatusEvent>(e => e.Status == ImStatus.SessionNo);
            a.Answer<SuccessResponse>(closeAll);
            a.Answer<GetImStatisticResponse>(a.Execute(new GetImStatisticRequest(a.UserId)));
            // After the one answer has been read, no second response with the same request id may
            // turn up, so Next must fail with an xunit exception.
            Assert.ThrowsAny<Xunit.Sdk.XunitException>(() => a.Next<UccResponse>(e => e.RequestId == closeAll, 0));
            // a must have no conferences left in the static conference manager.
            Assert.Empty(UcmaConferenceManager.GetConferenceMap(a.UserId).Values);
            CloseAll(a, b, c);
        }

        [Fact]
        public void SeveralPartnersMakeAConference()
        {
            Client a = Client.Login("sip:conf-a@example.com");
            Client b = Client.Login("sip:conf-b@example.com");
            Client c = Client.Login("sip:conf-c@example.com");
            // The unknown third partner must not stop the conference from being created for the
            // other two.
            string create = a.Execute(new CreateImSessionRequest(a.UserId, new List<string> { b.UserId, c.UserId, "sip:nobody@example.com" }, "conf-1", "subject", "welcome"));
            IncomingImSessionEvent toB = b.Next<IncomingImSessionEvent>();
            b.Answer<SuccessResponse>(b.Execute(new AcceptImSessionRequest(b.UserId, toB.ConferenceId)));
            // The create request succeeds once b accepts. The unknown partner is reported
            // separately, as AddParticipantFailedEvent.
            a.Answer<SuccessResponse>(create);
            Assert.Equal("sip:nobody@example.com", a.Next<AddParticipantFailedEvent>().ParticipantId);

            // c's invitation names a as the inviter and carries the first message "welcome".
            IncomingImSessionEvent toC = c.Next<IncomingImSessionEvent>();
            Assert.Equal(a.UserId, toC.InvitingParticipant);
            Assert.Equal("welcome", toC.Msg);
            c.Answer<SuccessResponse>(c.Execute(new AcceptImSessionRequest(c.UserId, toC.ConferenceId)));
            c.Next<ImStatusEvent>(e => e.Status == ImStatus.SessionYes && e.ConferenceId == toC.ConferenceId);
            // c joining is reported to a and to b, who were already in the conference.
            Assert.Equal(c.UserId, a.Next<ParticipantAddedEvent>().ParticipantId);
            Assert.Equal(c.UserId, b.Next<ParticipantAddedEvent>().ParticipantId);
            // b also hears that a's role is presenter.
            Assert.Equal(ParticipantRole.presenter, b.Next<ParticipantRoleChangedEvent>(e => e.UserId == a.UserId).ParticipantRole);

            // One send to "conf-1" must reach both other participants.
            a.Answer<SuccessResponse>(a.Execute(new SendMsgRequest(a.UserId, "conf-1", "to all")));
            b.Next<ReceivedMsgEvent>(e => e.Msg == "to all");
            c.Next<ReceivedMsgEvent>(e => e.Msg == "to all");

            // Removing c is reported to b and a, and it ends c's session with SessionNo.
            a.Answer<SuccessResponse>(a.Execute(new RemoveParticipantRequest(a.UserId, "conf-1", c.UserId)));
            Assert.Equal(c.UserId, b.Next<ParticipantRemovedEvent>().ParticipantId);
            Assert.Equal(c.UserId, a.Next<ParticipantRemovedEvent>().ParticipantId);
            c.Next<ImStatusEvent>(e => e.Status == ImStatus.SessionNo);
            CloseAll(a, b, c);
        }

        [Fact]
        public void StatisticCountsActiveChatsAndParticipants()
        {
            Client a = Client.Login("sip:stat-a@example.com");
            Client b = Client.Login("sip:stat-b@example.com");
            GetImStatisticResponse before = a.Answer<GetImStatisticResponse>(a.Execute(new GetImStatisticRequest(a.UserId)));
            Chat(a, b, "stat-1");
            GetImStatisticResponse during = a.Answer<GetImStatisticResponse>(a.Execute(new GetImStatisticRequest(a.UserId)));
            // Counts are compared with the values taken before the chat, so chats left by other
            // tests do not matter. One chat adds one session and two participants.
            Assert.Equal(before.NumberOfActiveImSessions + 1, during.NumberOfActiveImSessions);
            Assert.Equal(before.NumberOfActiveParticipants + 2, during.NumberOfActiveParticipants);
            CloseAll(a, b);
        }

        [Fact]
        public void ConferenceManagerMapsIdsPerOwner()
        {
            // The owner maps its own id "foreign-1" to the server id "ocs-1".
            UcmaConferenceManager.AddConference("foreign-1", "ocs-1", "owner@x", new List<string> { "p@x" }, null, null);
            // The invitee is registered for the same server id but is given no foreign id of its
            // own.
            UcmaConferenceManager.AddConferenceByImSessionReceived("invitee@x", "owner@x", "ocs-1", null, null);
            Assert.Equal("ocs-1", UcmaConferenceManager.GetOcsConferenceId("owner@x", "foreign-1"));
            Assert.Equal("foreign-1", UcmaConferenceManager.GetForeignConferenceId("owner@x", "ocs-1"));
            // The invitee's foreign id is built from the owner and the server id: "SV-" +
            // "owner@x" + "-" + "ocs-1" gives "SV-owner@x-ocs-1".
            Assert.Equal("SV-owner@x-ocs-1", UcmaConferenceManager.GetForeignConferenceId("invitee@x", "ocs-1"));
            Assert.Equal("ocs-1", UcmaConferenceManager.GetOcsConferenceId("invitee@x", "SV-owner@x-ocs-1"));

            int chats = 0, participants = 0;
            // Counts are read before removal, so the test checks only the difference its own
            // entries make.
            UcmaConferenceManager.GetNumOfActiveChatsAndNumOfActiveParticipants(ref chats, ref participants);
            UcmaConferenceManager.RemoveConference("owner@x", "ocs-1");
            UcmaConferenceManager.RemoveConference("invitee@x", "ocs-1");
            int chatsAfter = 0, participantsAfter = 0;
            UcmaConferenceManager.GetNumOfActiveChatsAndNumOfActiveParticipants(ref chatsAfter, ref participantsAfter);
            // Removing both registrations of the one server conference lowers the chat count by
            // one and the participant count by two.
            Assert.Equal(chats - 1, chatsAfter);
            Assert.Equal(participants - 2, participantsAfter);
            // After removal, lookups in either direction return null.
            Assert.Null(UcmaConferenceManager.GetOcsConferenceId("owner@x", "foreign-1"));
            Assert.Null(UcmaConferenceManager.GetForeignConferenceId("invitee@x", "ocs-1"));
        }
    }
}
