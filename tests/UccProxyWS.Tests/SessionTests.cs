/*
 * Tests drive UccProxy the way the web service calls it, mostly through the Client helper, which
 * opens a session, reads its messages and closes it. Client.Next reads messages until one matches
 * a predicate and fails with an xunit exception if none turns up within its wait. Mock sessions
 * replay a fixed cycle of sixteen event types and answer only GetPreferenceRequest. Other tests
 * cover the session lifecycle, server connection failures and XML serialization of every request
 * and event type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.buddy;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.im;
using com.siemens.symphonia.ucc.presence;
using com.siemens.symphonia.ucma;
using Xunit;

namespace UccProxyWS.Tests
{
    /// <summary>The session jobs and the mock mode, through UccProxy as ASP.NET calls it.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Predicate for Client.Next that matches a proxy status event with the given status code;
        /// any other event, including a status event with a different code, gives false.
        /// </summary>
        private static bool IsStatus(UccEvent e, int status)
        {
            UcmaProxyStatusEvent statusEvent = e as UcmaProxyStatusEvent;
            return statusEvent != null && statusEvent.Status == status;
        }

        [Fact]
        public void GetVersionIsOne()
        {
            Assert.Equal(1, new UccProxy().GetVersion());
        }

        [Fact]
        public void OpenedSessionIsValidAndOthersAreNot()
        {
            Client client = Client.OpenMock("user", "u1");
            Assert.True(client.Proxy.IsValidSessionId(client.SessionId));
            Assert.False(client.Proxy.IsValidSessionId("Session#made-up"));
            client.Close();
        }

        [Fact]
        public void MockEventStreamCyclesPastItsEnd()
        {
            // Status events are skipped below, so only the mock's own cycle is recorded.
            Client client = Client.OpenMock("user", "u1");
            List<string> types = new List<string>();
            while (types.Count < 20)
            {
                UccEvent e = client.Next<UccEvent>(ev => !(ev is UcmaProxyStatusEvent), 5);
                types.Add(e.GetType().Name);
            }
            client.Close();
            // The cycle has sixteen events, so index 16 wraps back to index 0, and 16 to 19 repeat
            // 0 to 3.
            Assert.Equal(types[0], types[16]);
            Assert.Equal(types.Take(4), types.Skip(16).Take(4));
            Assert.Equal("AddParticipantFailedEvent", types[0]);
            Assert.Equal("UserStatusEvent", types[15]);
        }

        [Fact]
        public void MockAnswersGetPreferenceAndFailsOtherRequests()
        {
            Client client = Client.OpenMock("user", "u1");
            // The mock answers a preference request with accept and returns every other request as
            // a FailedResponse that names the request type.
            GetPreferenceResponse preference = Assert.IsType<GetPreferenceResponse>(client.Proxy.Exceute(client.SessionId, new GetPreferenceRequest("u1")));
            Assert.Equal(com.siemens.symphonia.ucc.enums.Permission.accept, preference.Preference);
            FailedResponse failed = Assert.IsType<FailedResponse>(client.Proxy.Exceute(client.SessionId, new GetBuddyListRequest("u1")));
            Assert.Equal("u1", failed.UserId);
            Assert.Contains("GetBuddyListRequest", failed.ErrorMsg);
            client.Close();
        }

        [Fact]
        public void CreateTestEventsQueuesEachEventType()
        {
            Client client = Client.OpenMock("user", "u1");
            client.Proxy.CreateTestEvents(client.SessionId);
            // These events are expected in the same order as the mock cycle in
            // MockEventStreamCyclesPastItsEnd: sixteen distinct types from
            // AddParticipantFailedEvent to UserStatusEvent.
            UccEvent[] events = client.Proxy.WaitForMultipleEvents(client.SessionId);
            client.Close();
            Assert.Equal(16, events.Select(e => e.GetType()).Distinct().Count());
            Assert.IsType<AddParticipantFailedEvent>(events[0]);
            Assert.IsType<UserStatusEvent>(events[15]);
        }

        [Fact]
        public void SleepReturnsItsDelay()
        {
            Client client = Client.OpenMock("user", "u1");
            // Sleep returns the delay it was given: 50 in, 50 out.
            Assert.Equal(50, client.Proxy.Sleep(client.SessionId, 50));
            client.Close();
        }

        [Fact]
        public void RefreshEventsComeWithAndWithoutAPeriod()
        {
            Client withPeriod = Client.OpenMock("user", "u1", "sessionRefreshPeriod", "10000");
            Client withoutPeriod = Client.OpenMock("user", "u2");
            // The status codes are read through an instance, so one is built only to get them.
            UcmaProxyStatusEvent refresh = new UcmaProxyStatusEvent();
            // Both sessions must produce a refresh event within the same wait, whether or not
            // sessionRefreshPeriod is set.
            withPeriod.Next<UccEvent>(e => IsStatus(e, refresh.SESSION_REFRESH_EVENT), 20);
            withoutPeriod.Next<UccEvent>(e => IsStatus(e, refresh.SESSION_REFRESH_EVENT), 20);
            withPeriod.Close();
            withoutPeriod.Close();
        }

        [Fact]
        public void SessionWithoutRefreshClosesAfterTwoPeriods()
        {
            Client client = Client.OpenMock("user", "u1");
            // The refresh is the last one sent, so the time to the close event is measured from
            // here.
            client.Proxy.SessionRefresh(client.SessionId);
            DateTime refreshed = DateTime.Now;
            UcmaProxyStatusEvent closed = new UcmaProxyStatusEvent();
            client.Next<UccEvent>(e => IsStatus(e, closed.SESSION_CLOSED_EVENT), 40);
            // The close must come no sooner than 20 seconds after that refresh.
            Assert.True(DateTime.Now - refreshed >= TimeSpan.FromSeconds(20));
            // The proxy has already closed the session, so the test does not call Close.
            Assert.False(client.Proxy.IsValidSessionId(client.SessionId));
        }

        [Fact]
        public void SessionCloseClosesAtOnce()
        {
            Client client = Client.OpenMock("user", "u1");
            client.Close();
            Assert.False(client.Proxy.IsValidSessionId(client.SessionId));
            // A closed session gets null from WaitForMultipleEvents rather than an empty array.
            Assert.Null(client.Proxy.WaitForMultipleEvents(client.SessionId));
        }

        /// <summary>
        /// An OcsServer that does not resolve is a server that can't be reached: the client is told
        /// the connection is lost, and the login waits for the reconnect.
        /// </summary>
        [Fact]
        public void UnreachableServerIsReportedAndTheLoginWaits()
        {
            // A name in the .invalid domain never resolves, so the server can't be reached.
            Client client = Client.OpenServer(ocsServer: "ocs.invalid");
            string login = client.Execute(new LoginUserRequest("sip:dave@example.com", "sip:dave@example.com", "p", com.siemens.symphonia.ucc.enums.PresenceStatus.unknown));
            UcmaProxyStatusEvent lost = new UcmaProxyStatusEvent();
            client.Next<UccEvent>(e => IsStatus(e, lost.PLATFORM_CONNECTION_LOST_EVENT));
            // While the connection is down, no response carrying the login's request id may arrive
            // within the wait, so Next is expected to fail.
            Assert.ThrowsAny<Xunit.Sdk.XunitException>(() => client.Next<UccEvent>(e => (e as UccResponse)?.RequestId == login, 3));
            client.Close();
        }

        /// <summary>A session whose connection to the server can't be opened is refused, not registered.</summary>
        [Fact]
        public void SessionThatCannotOpenItsConnectionIsRefused()
        {
            Client.OpenServer().Close();
            SessionParameter[] parameters = {
                new SessionParameter { Name = "OcsServer", Value = "localhost" },
                new SessionParameter { Name = "OcsServer.Port", Value = "5061" },
                new SessionParameter { Name = "AppServer.FQDN", Value = "localhost" },
                new SessionParameter { Name = "AppServer.CertIssuer", Value = "nobody" } };
            string sessionId, errorCode;
            // A refused open returns false and leaves sessionId null, so the session is never
            // registered. errorCode is not checked.
            Assert.False(new UccProxy().SessionOpen(parameters, out sessionId, out errorCode));
            Assert.Null(sessionId);
        }

        /// <summary>The SOAP interface carries every request, response and event by its base type.</summary>
        [Fact]
        public void EveryMessageTypeSerializesByItsBaseType()
        {
            Type[] all = typeof(UccRequest).Assembly.GetTypes();
            foreach (Type baseType in new[] { typeof(UccRequest), typeof(UccEvent) })
            {
                XmlSerializer serializer = new XmlSerializer(baseType);
                // Only concrete subclasses can be built and round-tripped. Abstract types are
                // skipped.
                foreach (Type type in all.Where(t => t.IsSubclassOf(baseType) && !t.IsAbstract))
                {
                    // Passing true lets Activator use a non-public parameterless constructor.
                    object message = Activator.CreateInstance(type, true);
                    Assert.NotNull(message.ToString());
                    StringWriter xml = new StringWriter();
                    // A serializer built for the base type can only write a subclass it knows
                    // about, so any type it doesn't know fails the test here.
                    serializer.Serialize(xml, message);
                    Assert.IsType(type, serializer.Deserialize(new StringReader(xml.ToString())));
                }
            }
            // The xsi:type attribute selects AddBuddiesRequest, and the buddy has no Properties
            // element.
            string buddyWithoutProperties = "<UccRequest xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:type=\"AddBuddiesRequest\">" +
                "<UserId>u1</UserId><Buddies><Buddy><BuddyId>sip:b@example.com</BuddyId></Buddy></Buddies></UccRequest>";
            AddBuddiesRequest add = (AddBuddiesRequest)new XmlSerializer(typeof(UccRequest)).Deserialize(new StringReader(buddyWithoutProperties));
            // A missing Properties element must come back as an empty collection, not null.
            Assert.Empty(add.Buddies.Single().Properties);
        }
    }
}
