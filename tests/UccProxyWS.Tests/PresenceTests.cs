/*
 * Tests for login, logout and presence in server mode, and for the mappings in PresenceUtils.
 * Users change their presence with SetUserStatusRequest or SetUserInfoRequest. The user then sees
 * UserStatusChangedEvent, and watchers who subscribed with SubscribeRequest see UserStatusEvent.
 * The later tests call PresenceUtils directly to fix the mapping between UCC statuses and OCS
 * availability numbers, and the diff that turns two blocked lists into a PrivacyListChangedEvent.
 */
using System.Collections.Generic;
using System.Linq;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.enums;
using com.siemens.symphonia.ucc.presence;
using com.siemens.symphonia.ucma;
using Xunit;

namespace UccProxyWS.Tests
{
    /// <summary>Login, logout and the presence jobs in the server mode, through UccProxy and UcmaConnector.</summary>
    public class PresenceTests
    {
        /// <summary>
        /// Note and media default to null and unknown, so a test sets only the parts it checks.
        /// </summary>
        private static UserPresenceStatus Status(PresenceStatus status, string note = null, MediaStatus media = MediaStatus.unknown)
        {
            return new UserPresenceStatus { Status = status, Note = note, Media = media };
        }

        [Fact]
        public void LoginWithInitialPresencePublishesIt()
        {
            Client client = Client.OpenServer();
            // The status given at login is published, so the first UserStatusChangedEvent after
            // login must already show dnd.
            string requestId = client.Execute(new LoginUserRequest("sip:login@example.com", "login", "p", PresenceStatus.dnd));
            Assert.True(client.Answer<LoginUserResponse>(requestId).LogonSucceeded);
            UserStatusChangedEvent changed = client.Next<UserStatusChangedEvent>();
            Assert.Equal(PresenceStatus.dnd, changed.Status.Status);
            client.Close();
        }

        [Fact]
        public void TrustedApplicationIsLookedUpWhenGruuAndPortAreEmpty()
        {
            // Both server arguments are empty strings, and login must still succeed.
            Client client = Client.OpenServer("", "");
            string requestId = client.Execute(new LoginUserRequest("sip:lookup@example.com", "lookup", "p", PresenceStatus.unknown));
            Assert.True(client.Answer<LoginUserResponse>(requestId).LogonSucceeded);
            client.Close();
        }

        [Fact]
        public void WatcherSeesEachStatusAndNoteChange()
        {
            Client watcher = Client.Login("sip:watcher@example.com");
            Client watched = Client.Login("sip:watched@example.com");
            // The watcher subscribes before any change, so every later change reaches it.
            watcher.Answer<SuccessResponse>(watcher.Execute(new SubscribeRequest(watcher.UserId, new List<string> { watched.UserId })));

            watched.Answer<SuccessResponse>(watched.Execute(new SetUserStatusRequest(watched.UserId, Status(PresenceStatus.busy, "in a meeting"))));
            UserStatusChangedEvent own = watched.Next<UserStatusChangedEvent>();
            Assert.Equal(PresenceStatus.busy, own.Status.Status);
            Assert.Equal("in a meeting", own.Status.Note);
            // The filter skips status events that are not busy, such as the current presence the
            // watcher gets on subscribing. A single entry is expected, naming the watched user and
            // carrying the note.
            UserPresenceStatus seen = watcher.Next<UserStatusEvent>(e => e.StatusList[0].Status == PresenceStatus.busy).StatusList.Single();
            Assert.Equal(watched.UserId, seen.UserId);
            Assert.Equal("in a meeting", seen.Note);

            watched.Answer<SuccessResponse>(watched.Execute(new SetUserStatusRequest(watched.UserId, Status(PresenceStatus.away))));
            watcher.Next<UserStatusEvent>(e => e.StatusList[0].Status == PresenceStatus.away);

            GetSubscriptionListResponse list = watcher.Answer<GetSubscriptionListResponse>(watcher.Execute(new GetSubscriptionListRequest(watcher.UserId)));
            // The subscription list holds exactly the one user subscribed above.
            Assert.Equal(new[] { watched.UserId }, list.PresentitiesList);
            watcher.Close();
            watched.Close();
        }

        [Fact]
        public void LogoutEndsTheEndpointAndWatchersSeeOffline()
        {
            Client watcher = Client.Login("sip:watcher2@example.com");
            Client leaving = Client.Login("sip:leaving@example.com");
            // The user publishes active before anyone subscribes, so the watcher's first match
            // shows that current presence is delivered on subscribing.
            leaving.Answer<SuccessResponse>(leaving.Execute(new SetUserStatusRequest(leaving.UserId, Status(PresenceStatus.active))));
            watcher.Answer<SuccessResponse>(watcher.Execute(new SubscribeRequest(watcher.UserId, new List<string> { leaving.UserId })));
            watcher.Next<UserStatusEvent>(e => e.StatusList[0].Status == PresenceStatus.active);

            // Logout must succeed and must turn what the watcher sees to offline.
            Assert.True(leaving.Answer<LogoutUserResponse>(leaving.Execute(new LogoutUserRequest(leaving.UserId))).LogoutSucceeded);
            watcher.Next<UserStatusEvent>(e => e.StatusList[0].Status == PresenceStatus.offline);
            watcher.Close();
            leaving.Close();
        }

        [Fact]
        public void MediaStatusPublishesThePhoneState()
        {
            Client client = Client.Login("sip:phone@example.com");
            // The status is unknown and only the media is busy, yet the user's own status is
            // expected to read busy.
            client.Answer<SuccessResponse>(client.Execute(new SetUserStatusRequest(client.UserId, Status(PresenceStatus.unknown, null, MediaStatus.busy))));
            Assert.Equal(PresenceStatus.busy, client.Next<UserStatusChangedEvent>().Status.Status);
            client.Close();
        }

        [Fact]
        public void StatusWithoutValidValueFails()
        {
            Client client = Client.Login("sip:invalid@example.com");
            // offline with unknown media is not a value that can be set. The request fails with
            // the fixed message from PresenceUtils.
            FailedResponse failed = client.Answer<FailedResponse>(client.Execute(new SetUserStatusRequest(client.UserId, Status(PresenceStatus.offline))));
            Assert.Equal(PresenceUtils.ERROR_MSG_NO_VALID_VALUE, failed.ErrorMsg);
            client.Close();
        }

        [Fact]
        public void SetUserInfoPublishesTheNote()
        {
            Client client = Client.Login("sip:info@example.com");
            // A note that contains an ampersand must come back unchanged as the published note.
            client.Answer<SuccessResponse>(client.Execute(new SetUserInfoRequest(client.UserId, "back at 3 & later", "Munich", "CET")));
            Assert.Equal("back at 3 & later", client.Next<UserStatusChangedEvent>().Status.Note);
            client.Close();
        }

        [Fact]
        public void GetUserStatusReportsEachPresentity()
        {
            Client asking = Client.Login("sip:asking@example.com");
            Client asked = Client.Login("sip:asked@example.com");
            asked.Answer<SuccessResponse>(asked.Execute(new SetUserStatusRequest(asked.UserId, Status(PresenceStatus.beRightBack, "coffee"))));
            // Results keep the order of the request. The unknown user is reported as offline
            // rather than left out.
            asking.Execute(new GetUserStatusRequest(asking.UserId, new List<string> { asked.UserId, "sip:nobody@example.com" }));
            List<UserPresenceStatus> statusList = asking.Next<UserStatusEvent>().StatusList;
            Assert.Equal(PresenceStatus.beRightBack, statusList[0].Status);
            Assert.Equal("coffee", statusList[0].Note);
            Assert.Equal(PresenceStatus.offline, statusList[1].Status);
            asking.Close();
            asked.Close();
        }

        [Fact]
        public void PreferenceIsKept()
        {
            Client client = Client.Login("sip:preference@example.com");
            // A preference of block, once set, is read back unchanged.
            client.Answer<SuccessResponse>(client.Execute(new SetPreferenceRequest(client.UserId, Permission.block, true)));
            Assert.Equal(Permission.block, client.Answer<GetPreferenceResponse>(client.Execute(new GetPreferenceRequest(client.UserId))).Preference);
            client.Close();
        }

        [Fact]
        public void AcknowledgeSubscriptionBlocksThenAccepts()
        {
            Client client = Client.Login("sip:privacy@example.com");
            // The same presentity is blocked and then accepted. Each acknowledgement must give a
            // PrivacyListChangedEvent that holds just that one entry with the new permission.
            foreach (Permission permission in new[] { Permission.block, Permission.accept })
            {
                List<PresenceSubscription> list = new List<PresenceSubscription> { new PresenceSubscription { Presentity = "sip:nosy@example.com", Permission = permission } };
                client.Answer<SuccessResponse>(client.Execute(new AcknowledgeSubscriptionRequest(client.UserId, list)));
                PresenceSubscription changed = client.Next<PrivacyListChangedEvent>().PrivacyList.Single();
                Assert.Equal("sip:nosy@example.com", changed.Presentity);
                Assert.Equal(permission, changed.Permission);
            }
            // An empty acknowledgement list still succeeds, and no event is awaited for it.
            client.Answer<SuccessResponse>(client.Execute(new AcknowledgeSubscriptionRequest(client.UserId, new List<PresenceSubscription>())));
            client.Close();
        }

        [Fact]
        public void UnknownSessionGetsAFailedResponse()
        {
            // No login created this session id, so the proxy must answer with FailedResponse
            // rather than throw.
            UccResponse response = new UccProxyWS.UccProxy().Exceute("Session#unknown", new GetPreferenceRequest("sip:x@example.com"));
            Assert.IsType<FailedResponse>(response);
        }

        /// <summary>
        /// Each row ties one availability number to a status. 12500 and 13000 both give
        /// beRightBack, and the negative -5 gives unknown.
        /// </summary>
        [Theory]
        [InlineData(3500, PresenceStatus.active)]
        [InlineData(4600, PresenceStatus.activeIdle)]
        [InlineData(8000, PresenceStatus.busyIdle)]
        [InlineData(10000, PresenceStatus.dnd)]
        [InlineData(12500, PresenceStatus.beRightBack)]
        [InlineData(13000, PresenceStatus.beRightBack)]
        [InlineData(16000, PresenceStatus.away)]
        [InlineData(18500, PresenceStatus.offline)]
        [InlineData(-5, PresenceStatus.unknown)]
        public void OcsAvailabilityMapsToStatus(long availability, PresenceStatus expected)
        {
            Assert.Equal(expected, PresenceUtils.OcsStatusToUccStatus(availability));
        }

        [Fact]
        public void StatusAndMediaMapToOcsValues()
        {
            // activeIdle maps to 3500, which the theory above reads back as active. A round trip
            // therefore turns activeIdle into active.
            Assert.Equal(3500, PresenceUtils.UccStatusToOCSStatus(PresenceStatus.activeIdle));
            Assert.Equal(15500, PresenceUtils.UccStatusToOCSStatus(PresenceStatus.meeting));
            // offline has no number and maps to -1, both as a status and as a media status.
            Assert.Equal(-1, PresenceUtils.UccStatusToOCSStatus(PresenceStatus.offline));
            Assert.Equal(6500, PresenceUtils.UccMediaStatusToOCSMediaStatus(MediaStatus.busy));
            Assert.Equal(-1, PresenceUtils.UccMediaStatusToOCSMediaStatus(MediaStatus.offline));
            // 3500 reads back as available media, while 5000 gives unknown.
            Assert.Equal(MediaStatus.available, PresenceUtils.OcsMediaStatusToUccMediaStatus(3500));
            Assert.Equal(MediaStatus.unknown, PresenceUtils.OcsMediaStatusToUccMediaStatus(5000));
        }

        [Fact]
        public void PrivacyListDiffReportsNewBlocksAndUnblocks()
        {
            List<string> none = new List<string>();
            // The first list is the new blocked list and the second is the old one. When nothing
            // changes, the result is null rather than an empty event.
            Assert.Null(PresenceUtils.CreatePrivacyListChangedEvent("u", none, none));
            Assert.Null(PresenceUtils.CreatePrivacyListChangedEvent("u", new List<string> { "a" }, new List<string> { "a" }));

            // "b" is in the new list only, so it is reported as block; "a" is in both lists, so it
            // is left out.
            PrivacyListChangedEvent blocked = PresenceUtils.CreatePrivacyListChangedEvent("u", new List<string> { "a", "b" }, new List<string> { "a" });
            Assert.Equal(new[] { "b" }, blocked.PrivacyList.Select(s => s.Presentity));
            Assert.All(blocked.PrivacyList, s => Assert.Equal(Permission.block, s.Permission));

            // "a" dropped out of the blocked list, so it is reported as accept.
            PrivacyListChangedEvent unblocked = PresenceUtils.CreatePrivacyListChangedEvent("u", new List<string> { "b" }, new List<string> { "a", "b" });
            Assert.Equal(new[] { "a" }, unblocked.PrivacyList.Select(s => s.Presentity));
            Assert.All(unblocked.PrivacyList, s => Assert.Equal(Permission.accept, s.Permission));

            PrivacyListChangedEvent both = PresenceUtils.CreatePrivacyListChangedEvent("u", new List<string> { "b", "c" }, new List<string> { "a", "b" });
            // With both kinds of change, the new blocks come first and the unblocks after them:
            // "c" as block, then "a" as accept.
            Assert.Equal(new[] { "c:block", "a:accept" }, both.PrivacyList.Select(s => s.Presentity + ":" + s.Permission));

            // An empty new list unblocks every old entry, so both "a" and "b" are reported as
            // accept.
            PrivacyListChangedEvent allUnblocked = PresenceUtils.CreatePrivacyListChangedEvent("u", none, new List<string> { "a", "b" });
            Assert.Equal(2, allUnblocked.PrivacyList.Count(s => s.Permission == Permission.accept));
        }
    }
}
