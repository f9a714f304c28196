/*
 * Round-trips the connector's saved state on this machine: send history, remembered send codes and
 * the login session. Each test makes its own random server address, so entries stored by earlier
 * runs or other tests never share a key.
 */
using System;
using System.Linq;
using Xunit;

namespace FabConnector.Tests.Core
{
    // What the connector keeps on this machine, protected to the user (ProtectedData, which Mono
    // provides too), read back as it was written.
    public class SavedStateTests
    {
        static readonly string Home = TestFolders.Home;
        /// <summary>
        /// Eight hex characters from a new GUID give each call a distinct address.
        /// </summary>
        static string Server() => "http://tortevo-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".test/";

        [Fact]
        public void SendHistoryIsKeptPerConnectionAndPerson()
        {
            var server = Server();
            var sent = new SentModel { SubmissionId = "s1", Job = "Tower", SentAtUtc = DateTime.UtcNow, Status = "received" };
            sent.Apply(new SubmissionInfo
            {
                Status = "committed", StatusText = "Committed to Tower", ReleaseId = "r1", CanWithdraw = false,
                IsFinal = true, RecipientCompanyName = "Steel Co", FilesTotal = 3,
            });
            SendHistory.Save(server, "ann@example.com", new[] { sent, new SentModel { SubmissionId = "s0", SentAtUtc = DateTime.UtcNow.AddDays(-1) } });

            // History was saved with a trailing slash and is loaded without it and with the email
            // in another case, so the key ignores both.
            var back = SendHistory.Load(server.TrimEnd('/'), "ANN@example.com");

            Assert.Equal(new[] { "s1", "s0" }, back.Select(m => m.SubmissionId));
            // Apply has copied the submission's status, release, recipient, file count and final
            // flag onto the model, and stamped a check time.
            Assert.Equal(("committed", "r1", "Steel Co", 3, true), (back[0].Status, back[0].ReleaseId, back[0].Recipient, back[0].Files, back[0].IsFinal));
            Assert.NotNull(back[0].CheckedAtUtc);
            // Another person, or an empty one, sees no history for the same server.
            Assert.Empty(SendHistory.Load(server, "bob@example.com"));
            Assert.Empty(SendHistory.Load(server, ""));
        }

        [Fact]
        public void SavedSendCodesKeepTheNewestCodePerCompany()
        {
            var server = Server();
            SavedSendCodes.Remember(server, new SavedSendCode { Code = "FC-AAAA-1111", CompanyId = "c1", CompanyName = "Steel Co" });
            SavedSendCodes.Remember(server, new SavedSendCode { Code = "FC-BBBB-2222", CompanyId = "c2", CompanyName = "Deck Co" });
            // This code belongs to company c1 again, so it replaces the first code and is listed
            // ahead of c2's.
            SavedSendCodes.Remember(server, new SavedSendCode { Code = "FC-CCCC-3333", CompanyId = "c1", CompanyName = "Steel Co" });
            Assert.Equal(new[] { "FC-CCCC-3333", "FC-BBBB-2222" }, SavedSendCodes.Load(server).Select(c => c.Code));

            // Forgetting matches the code regardless of case.
            SavedSendCodes.Forget(server, "fc-bbbb-2222");
            Assert.Equal("c1", Assert.Single(SavedSendCodes.Load(server)).CompanyId);
            Assert.Empty(SavedSendCodes.Load(Server()));
        }

        [Fact]
        public void ASessionIsSavedPerAddressUntilItExpires()
        {
            var server = Server();
            new ConnectorSession { BaseUrl = server, Token = "t1", UserLabel = "Ann", ExpiresAtUtc = DateTime.UtcNow.AddHours(1) }.Save();
            Assert.Equal("t1", ConnectorSession.Load(server)?.Token);
            Assert.Null(ConnectorSession.Load(Server()));

            ConnectorSession.Forget(server);
            Assert.Null(ConnectorSession.Load(server));

            // A session whose expiry has already passed is not returned, even though it was just
            // saved.
            new ConnectorSession { BaseUrl = server, Token = "t2", ExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1) }.Save();
            Assert.Null(ConnectorSession.Load(server));

            // WebRoot drops a final "connect" path segment, in any case and with or without a
            // trailing slash, and strips a trailing slash.
            Assert.Equal("https://tortevo.example", ConnectorSession.WebRoot("https://tortevo.example/connect"));
            Assert.Equal("https://tortevo.example/app", ConnectorSession.WebRoot("https://tortevo.example/app/CONNECT/"));
            Assert.Equal("https://tortevo.example", ConnectorSession.WebRoot("https://tortevo.example/"));
        }
    }
}
