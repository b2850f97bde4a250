/*
 * Drives the API client's user administration and data feed calls against a fresh StandInFixture
 * per test, signing in through the fixture and then running steps whose outcome depends on earlier
 * ones, such as a created user's id or a deactivated account. SignsIn builds a separate client to
 * try a login and turns the client's authentication failure into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVREREN.Integration.SelroFen;
using EVREREN.Integration.SelroFen.Models;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// User administration and data feeds, each test against a stand-in of its own.
    /// </summary>
    public class SelroFenAdminTests
    {
        /// <summary>
        /// The data feed whose runs are filed under DataFeedId 9 in the history queries below.
        /// </summary>
        private const string FeedGuid = "9d8c7b6a-5f4e-4d3c-8b2a-000000000009";

        private static bool SignsIn(StandInFixture standIn, string user, string password)
        {
            try
            {
                // A new client with a folder of its own, so the attempt does not reuse the
                // signed-in client's session.
                new ArcherAPI(standIn.BaseUrl, "StandIn", StandInFixture.NewFolder()).Authenticate(user, password);
                return true;
            }
            catch (Exception ex)
            {
                // Only an authentication failure counts as a refused sign-in; any other exception
                // fails this assertion.
                Assert.StartsWith("Archer Authentication Failed", ex.Message);
                return false;
            }
        }

        [Fact]
        public void UsersAreListedCreatedUpdatedGroupedAndDeleted()
        {
            using (var standIn = StandInFixture.Fresh())
            {
                var api = standIn.SignIn();
                var users = api.GetMetadata("user").Cast<ArcherUserRecord>().ToList();
                // The fixture starts with two users, listed in this order.
                Assert.Equal(new[] { "apiuser", "jdoe" }, users.Select(u => u.UserName));
                Assert.True(users[0].LastLoginDate > DateTime.MinValue);
                Assert.Equal(2, api.GetMetadata("user", "{\"$filter\":\"UserName eq 'jdoe'\"}").Count);
                var jdoe = (ArcherUserRecord)api.GetMetadata("user", 2);
                Assert.Equal("StandIn Corp", jdoe.Company);
                Assert.Equal(1, jdoe.AccountStatus);

                var id = api.CreateUser("{\"User\":{\"UserName\":\"mroe\",\"FirstName\":\"Max\",\"LastName\":\"Roe\",\"Groups\":[2]},\"Password\":\"Roe-Pass1\"}");
                Assert.True(id > 0);
                // The same user name in other letter case is refused, so names are compared
                // without regard to case.
                Assert.Throws<Exception>(() => api.CreateUser("{\"User\":{\"UserName\":\"MROE\"},\"Password\":\"x\"}"));
                Assert.Single(api.UpdateMetadata("user", id, "{\"User\":{\"Title\":\"Lead\"}}"));
                Assert.Equal("Lead", ((ArcherUserRecord)api.GetMetadata("user", id)).Title);

                // The new user is in group 2 because its create request listed that group.
                Assert.Equal(new[] { "jdoe", "mroe" }, api.GetUsersByGroup(2).Select(u => u.UserName));
                var contacts = api.GetMetadataList("UserContact", 2).Cast<ArcherContactRecord>().ToList();
                // User 2's contacts come back email first, then phone, and the first is the
                // default.
                Assert.Equal(new[] { "jdoe@standin.example", "+1 555 0100" }, contacts.Select(c => c.Value));
                Assert.True(contacts[0].IsDefault);

                Assert.True(api.DeleteUser(id));
                // Once deleted, fetching the user throws with its id in the message, and the list
                // is back to the two users the fixture started with.
                var unknown = Assert.Throws<Exception>(() => api.GetMetadata("user", id));
                Assert.Contains("User " + id + " does not exist", unknown.Message);
                Assert.Equal(2, api.GetMetadata("user").Count);
            }
        }

        [Fact]
        public void DeactivatedUsersAndOldPasswordsCannotSignIn()
        {
            using (var standIn = StandInFixture.Fresh())
            {
                var api = standIn.SignIn();
                Assert.True(api.DeactivateUser(2));
                // Deactivation changes AccountStatus from 1 to 2, and while it is 2 the user
                // cannot sign in.
                Assert.Equal(2, ((ArcherUserRecord)api.GetMetadata("user", 2)).AccountStatus);
                Assert.False(SignsIn(standIn, "jdoe", "StandIn-Pass2"));
                Assert.True(api.ActivateUser(2));
                Assert.True(SignsIn(standIn, "jdoe", "StandIn-Pass2"));

                Assert.True(api.ResetPasswordForUser(2, "Changed-Pass3"));
                Assert.True(SignsIn(standIn, "jdoe", "Changed-Pass3"));
                // The reset replaces the old password, which then no longer works.
                Assert.False(SignsIn(standIn, "jdoe", "StandIn-Pass2"));
                // An id with no user throws instead of returning false.
                Assert.Throws<Exception>(() => api.ResetPasswordForUser(404, "x"));
            }
        }

        [Fact]
        public void DataFeedRunsAreRecordedWithTheirMessages()
        {
            using (var standIn = StandInFixture.Fresh())
            {
                var api = standIn.SignIn();
                var first = api.ExecuteDataFeed(FeedGuid);
                var second = api.ExecuteDataFeed(FeedGuid, true);
                // Run ids rise with each run, which is the order the history lists them in below.
                Assert.True(first > 0 && second > first);
                Assert.Contains("does not exist", Assert.Throws<Exception>(() => api.ExecuteDataFeed("00000000-0000-0000-0000-000000000000")).Message);

                var history = api.GetMetadata("datafeed/history", "{\"DataFeedId\":9}").Cast<DataFeedHistoryRecord>().ToList();
                Assert.Equal(new[] { first, second }, history.Select(h => h.Id));
                // The first run created two target records from two source rows and is recorded
                // under the signed-in account.
                Assert.Equal(2, history[0].TargetRecords.Created);
                Assert.Equal(2, history[0].SourceRecordsProcessed);
                Assert.Equal("apiuser", history[0].UpdateLoginName);
                Assert.True(history[0].EndTime >= history[0].StartTime);
                Assert.Empty(api.GetMetadata("datafeed/history", "{\"DataFeedId\":8}"));
                // recent gives back only the latest run.
                Assert.Equal(second, api.GetMetadata("datafeed/history/recent", "{}").Single().Id);

                var messages = api.GetMetadataList("datafeed/historymessage", first).Cast<DataFeedMessageRecord>().ToList();
                Assert.Equal(new[] { 1, 2 }, messages.Select(m => m.Row));
                Assert.All(messages, m => Assert.Equal(first, m.DataFeedHistoryId));
                // The first message's parameters hold a content record id, which leads to the
                // record the feed imported.
                var imported = api.GetContentRecords(new List<int> { int.Parse(messages[0].DataFeedMessageParameters) }).Single();
                Assert.Equal("Imported: phishing mail", imported.GetFieldById(102).Value);
            }
        }
    }
}
