/*
 * Exercises TorteVoClient against one server process shared through the class fixture. It covers
 * device and guest sign-in, publishing, sending to inboxes, and bundle and single-file uploads. It
 * also checks how the server's errors become the client's exceptions. Most tests sign in through
 * the fixture first. ReleaseJson builds the same two-mark, three-piece release each time, varying
 * only job, label and file entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static FabConnector.ReleaseContract;

namespace FabConnector.Tests.TorteVo
{
    /// <summary>
    /// The fixture starts the server once for every test in this class, so its data is shared
    /// between them.
    /// </summary>
    public class TorteVoClientTests : IClassFixture<TorteVoServer>
    {
        readonly TorteVoServer _server;
        public TorteVoClientTests(TorteVoServer server) => _server = server;

        /// <summary>
        /// Finish applies the label and file entries before the release is turned into JSON.
        /// </summary>
        static string ReleaseJson(string job, string label, List<FileEntry> files = null) => ToJson(Finish(new Release
        {
            Source = { System = "tekla", JobName = job },
            Members =
            {
                new Member { PieceMark = "B1", Occurrences = { new Occurrence { Guid = "g1" }, new Occurrence { Guid = "g2" } } },
                new Member { PieceMark = "C1", Occurrences = { new Occurrence { Guid = "g3" } } },
            },
        }, new Options { Label = label, Files = files }));

        [Fact]
        public async Task DeviceSignInWaitsForTheBrowserThenAnswersMe()
        {
            var anon = new TorteVoClient(_server.BaseUrl);
            var code = await anon.StartSignIn("test box", AppInfo.ConnectorId);
            // Before the link is opened, polling gives null rather than a token.
            Assert.Null(await anon.PollToken(code.Code));
            // The verification link points into the same server the client talks to.
            Assert.Equal(_server.BaseUrl, ConnectorSession.WebRoot(code.VerificationUri));

            await TorteVoServer.Open(code.VerificationUriComplete);
            var token = await anon.PollToken(code.Code);
            // Once a code has given its token, the next poll with it throws.
            await Assert.ThrowsAsync<SignInFailedException>(() => anon.PollToken(code.Code));

            // Me for the solidworks system lists one target.
            var me = await new TorteVoClient(_server.BaseUrl, token.AccessToken).Me("solidworks");
            // The user text is the name followed by the email in brackets.
            Assert.Equal("Ann Fitter (ann@steelco.example)", me.User.ToString());
            Assert.Equal(new[] { "ms2" }, me.Targets.Select(t => t.ModelSourceId));
            // Own is true only for c1; c2 is another company.
            Assert.Equal(new[] { ("c1", true), ("c2", false) }, me.Recipients.Select(r => (r.CompanyId, r.Own)));

            var refused = await anon.StartSignIn("test box", AppInfo.ConnectorId);
            // Adding deny=true to the link refuses the sign-in, and the next poll throws with a
            // message about the denial.
            await TorteVoServer.Open(refused.VerificationUriComplete + "&deny=true");
            var denied = await Assert.ThrowsAsync<SignInFailedException>(() => anon.PollToken(refused.Code));
            Assert.Contains("denied", denied.Message);
        }

        [Fact]
        public async Task AGuestSignsInWithTheMailedCode()
        {
            var anon = new TorteVoClient(_server.BaseUrl);
            var challenge = await anon.GuestStart("Gus Guest", "gus@example.com", "Gus Steel", "test box");
            // The code is read from the server's printed output.
            var mailed = _server.MailedCode("gus@example.com");
            // A wrong code is refused first, and the right code still succeeds afterwards on the
            // same challenge.
            await Assert.ThrowsAsync<ApiException>(() => anon.GuestVerify(challenge.ChallengeId, "000000", AppInfo.ConnectorId));

            var guest = await anon.GuestVerify(challenge.ChallengeId, mailed, AppInfo.ConnectorId);

            Assert.Equal("Gus Steel", guest.Guest.CompanyName);
            // Me called with the guest's token carries the guest's email.
            Assert.Equal("gus@example.com", (await new TorteVoClient(_server.BaseUrl, guest.AccessToken).Me()).Guest.Email);
        }

        [Fact]
        public async Task PublishingPostsTheReleaseToTheModelSource()
        {
            var client = await _server.SignIn();
            // Filtering by tekla leaves exactly one target.
            var target = (await client.Me("tekla")).Targets.Single();
            var json = ReleaseJson("Harbour", "IFF 1");

            // The idempotency key is computed from the target and the JSON.
            var first = await client.Publish(target.ModelSourceId, target.CompanyId, json, TorteVoClient.IdempotencyKey(target, json));

            Assert.Equal("p1", first.ProjectId);
            // The status text counts the two marks and three pieces that ReleaseJson builds.
            Assert.Contains("2 marks, 3 pieces", first.StatusText);
            // Reading the release back by its id gives the same title.
            Assert.Equal(first.Title, (await client.GetRelease(first.Id)).Title);
        }

        [Fact]
        public async Task SendingToAnInboxByCompanyAndByCode()
        {
            var client = await _server.SignIn();
            var me = await client.Me();
            // c2 is the recipient that isn't the own company.
            var gc = me.Recipients.Single(r => r.CompanyId == "c2");
            var json = ReleaseJson("Depot", "");

            var sent = await client.SendToInbox(gc, json, TorteVoClient.IdempotencyKey(gc, json));
            // A new inbox send is received and can still be withdrawn.
            Assert.Equal(("received", true, "Build GC"), (sent.Status, sent.CanWithdraw, sent.RecipientCompanyName));

            var deck = await client.LookupSendCode("fc-deck-0003");
            // Builds a recipient from a looked-up send code instead of a listed company, sent from
            // c1.
            var byCode = new RecipientInfo { CompanyId = deck.CompanyId, CompanyName = deck.CompanyName, SendCode = deck.Code, FromCompanyId = "c1" };
            var viaCode = await client.SendToInbox(byCode, json, TorteVoClient.IdempotencyKey(byCode, json));
            Assert.Equal("Deck Co", viaCode.RecipientCompanyName);

            // The send made by code is withdrawn.
            Assert.Equal("withdrawn", (await client.Withdraw(viaCode.Id)).Status);
        }

        [Fact]
        public async Task ABundleIsPutWithProgressAndUnpackedIntoTheSubmission()
        {
            var client = await _server.SignIn();
            var dir = TestFolders.Fresh("bundle");
            // A 200,000-character PDF gives the bundle a real size to upload.
            File.WriteAllText(Path.Combine(dir, "B1.pdf"), new string('x', 200_000));
            File.WriteAllText(Path.Combine(dir, "B1.nc1"), "ST");
            var bundle = Path.Combine(dir, "send.zip");
            // Collect packs both files into send.zip, and Entries turns them into the release's
            // file list.
            var files = ReleaseFiles.Collect(new[]
            {
                new FoundFile { Path = Path.Combine(dir, "B1.pdf"), Kind = "drawing_pdf" },
                new FoundFile { Path = Path.Combine(dir, "B1.nc1"), Kind = "nc", Folder = "nc" },
            }, null, "Depot", null, CancellationToken.None, new List<string>(), bundle);
            // The bundle goes to the own company's inbox.
            var to = (await client.Me()).Recipients.Single(r => r.Own);
            var json = ReleaseJson("Depot", "with files", ReleaseFiles.Entries(files));
            var sent = await client.SendToInbox(to, json, TorteVoClient.IdempotencyKey(to, json));

            var size = new FileInfo(bundle).Length;
            // StartBundle takes the zip's size and returns the upload link; PutFile passes bytes
            // sent to the callback.
            var link = await client.StartBundle(sent.Id, size);
            var progress = new List<long>();
            await client.PutFile(link, bundle, progress.Add, CancellationToken.None);
            // CompleteBundle starts unpacking, and BundleProgress is polled until the job is done.
            var result = await client.CompleteBundle(sent.Id);
            while (!result.Done) result = await client.BundleProgress(sent.Id, result.JobId);

            // The last progress report equals the full zip size.
            Assert.Equal(size, progress.Last());
            // Both files are stored, with no error.
            Assert.Equal((2, 2, null), (result.Stored, result.Total, result.Error));
            Assert.Empty(result.Problems);
            Assert.Contains("2 stored", (await client.GetSubmission(sent.Id)).StatusText);

            // One file on its own: asked for, put, then completed by name.
            var start = await client.StartFileUpload(sent.Id, "notes.txt", "extra");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "hello");
            await client.PutFile(start.Upload, Path.Combine(dir, "notes.txt"), null, CancellationToken.None);
            // hello is 5 bytes.
            Assert.Equal(5, (await client.CompleteFileUpload(sent.Id, "notes.txt", "extra")).SizeBytes);
            // Starting the same upload again reports the file as already stored.
            Assert.True((await client.StartFileUpload(sent.Id, "notes.txt", "extra")).Stored);
        }

        [Fact]
        public async Task TorteVosErrorsBecomeTheClientsExceptions()
        {
            var client = await _server.SignIn();
            var notFound = await Assert.ThrowsAsync<ApiException>(() => client.GetSubmission("sub_nope"));
            // Status and message come from the server's 404 answer.
            Assert.Equal((404, "There is no submission sub_nope."), (notFound.Status, notFound.Message));
            Assert.Equal("unknown_code", (await Assert.ThrowsAsync<ApiException>(() => client.LookupSendCode("FC-NONE-0000"))).Code);

            // A release naming contract version 0 is refused with the invalid_release code.
            var invalid = await Assert.ThrowsAsync<ApiException>(() => client.Publish("ms1", "c1", "{\"contract\":\"tortevo.release/0\"}", "fc-z"));
            Assert.Equal("invalid_release", invalid.Code);
            Assert.Contains("could not read this release: contract must be 'tortevo.release/1' at body.contract.", invalid.Message);

            // After sign-out the old token no longer works, and a made-up token fails the same
            // way.
            await client.SignOut();
            await Assert.ThrowsAsync<SignedOutException>(() => client.Me());
            await Assert.ThrowsAsync<SignedOutException>(() => new TorteVoClient(_server.BaseUrl, "tok_forged").Me());
        }
    }
}
