/*
 * Tests for the server mode's contact requests: the buddy list, one buddy's details, and adding
 * and removing buddies. Each test logs a user in with Client.Login and sends a request with
 * Execute, which returns a request id. Answer then reads the reply of the expected type for that
 * id. Contacts and card fields come from the directory that the logged-in user sees, and every
 * test closes its client at the end.
 */
using System.Collections.Generic;
using System.Linq;
using com.siemens.symphonia.ucc.buddy;
using com.siemens.symphonia.ucc.connector;
using com.siemens.symphonia.ucc.dto;
using com.siemens.symphonia.ucc.enums;
using Xunit;

namespace UccProxyWS.Tests
{
    /// <summary>The contact jobs of the server mode on the stand-in's directory, through UccProxy and UcmaConnector.</summary>
    public class BuddyTests
    {
        /// <summary>
        /// Asks for the client's own buddy list and returns the list from the typed reply, so each
        /// test needs only one call per fetch.
        /// </summary>
        private static List<Buddy> BuddyList(Client client)
        {
            return client.Answer<GetBuddyListResponse>(client.Execute(new GetBuddyListRequest(client.UserId))).BuddyList;
        }

        [Fact]
        public void BuddyListHoldsEachContactWithItsCardOnce()
        {
            Client alice = Client.Login("sip:alice@example.com");
            // The list is fetched twice and only the second answer is checked. Exactly two ids are
            // expected, so repeating the request must not add the same contacts again.
            BuddyList(alice);
            List<Buddy> buddies = BuddyList(alice);
            // The ids are sorted before comparing, so the test does not depend on the order in
            // which the list arrives.
            Assert.Equal(new[] { "sip:bob@example.com", "sip:carol@example.com" }, buddies.Select(b => b.BuddyId).OrderBy(id => id));
            Dictionary<BuddyAttr, string> carol = buddies.Single(b => b.BuddyId == "sip:carol@example.com").Properties;
            Assert.Equal("Carol Clark", carol[BuddyAttr.DisplayName]);
            Assert.Equal("carol@example.com", carol[BuddyAttr.Email]);
            Assert.Equal("tel:+491701234563", carol[BuddyAttr.Mobile]);
            Assert.Equal("Other Ltd", carol[BuddyAttr.Company]);
            Assert.Equal("sip:carol@example.com", carol[BuddyAttr.ImAddress]);
            alice.Close();
        }

        /// <summary>A card with an empty name still makes the buddy.</summary>
        [Fact]
        public void SparseContactCardStillGivesTheBuddy()
        {
            Client erin = Client.Login("sip:erin@example.com");
            Dictionary<BuddyAttr, string> frank = BuddyList(erin).Single(b => b.BuddyId == "sip:frank@example.com").Properties;
            // The key is expected to be absent, not present with an empty value; the other card
            // fields must still be filled.
            Assert.False(frank.ContainsKey(BuddyAttr.DisplayName));
            Assert.Equal("frank@example.com", frank[BuddyAttr.Email]);
            erin.Close();
        }

        [Fact]
        public void UserWithoutContactsGetsThePlaceholderBuddy()
        {
            Client carol = Client.Login("sip:carol@example.com");
            // A user whose list holds no contacts still gets exactly one entry, with the fixed id
            // "dummyOCS".
            Assert.Equal("dummyOCS", BuddyList(carol).Single().BuddyId);
            carol.Close();
        }

        /// <summary>Phones go by their type, and of two phones of one type the first is kept.</summary>
        [Fact]
        public void BuddyInfoIsBuiltFromTheContactCard()
        {
            Client alice = Client.Login("sip:alice@example.com");
            GetBuddyInfoResponse info = alice.Answer<GetBuddyInfoResponse>(alice.Execute(new GetBuddyInfoRequest(alice.UserId, "sip:bob@example.com")));
            Dictionary<BuddyAttr, string> bob = info.Buddy.Properties;
            Assert.Equal("Bob Baker", bob[BuddyAttr.DisplayName]);
            // Business, Home and Other each come from a phone of that type on the card, and Mobile
            // is expected to be absent from Properties.
            Assert.Equal("tel:+498912342", bob[BuddyAttr.Business]);
            Assert.Equal("tel:+49891111", bob[BuddyAttr.Home]);
            Assert.Equal("tel:+49892222", bob[BuddyAttr.Other]);
            Assert.False(bob.ContainsKey(BuddyAttr.Mobile));
            Assert.Equal("Manager", bob[BuddyAttr.Title]);
            Assert.Equal("Room 202", bob[BuddyAttr.Office]);
            alice.Close();
        }

        [Fact]
        public void AddedBuddyIsListedUntilRemoved()
        {
            Client bob = Client.Login("sip:bob@example.com");
            List<Buddy> carol = new List<Buddy> { new Buddy { BuddyId = "sip:carol@example.com" } };
            bob.Answer<SuccessResponse>(bob.Execute(new AddBuddiesRequest(bob.UserId, carol)));
            Assert.Contains("sip:carol@example.com", BuddyList(bob).Select(b => b.BuddyId));
            // Adding a buddy who is already listed must fail, so duplicates are refused rather
            // than ignored.
            bob.Answer<FailedResponse>(bob.Execute(new AddBuddiesRequest(bob.UserId, carol)));

            bob.Answer<SuccessResponse>(bob.Execute(new RemoveBuddiesRequest(bob.UserId, carol)));
            Assert.DoesNotContain("sip:carol@example.com", BuddyList(bob).Select(b => b.BuddyId));
            // Removing a buddy who is no longer listed also fails.
            bob.Answer<FailedResponse>(bob.Execute(new RemoveBuddiesRequest(bob.UserId, carol)));
            bob.Close();
        }
    }
}
