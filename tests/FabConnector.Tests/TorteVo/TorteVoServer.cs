using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FabConnector.Tests.TorteVo
{
    /// <summary>The TorteVo stand-in (stubs/TorteVo), started on a free loopback port with its
    /// example data file, for as long as the tests that share it run.</summary>
    public sealed class TorteVoServer : IDisposable
    {
        readonly Process _server;
        public readonly string BaseUrl;
        static readonly HttpClient Browser = new HttpClient();

        public TorteVoServer()
        {
            // A free loopback port, so the server can't clash with another running instance.
            BaseUrl = "http://127.0.0.1:" + Repo.FreePort();
            var dir = Repo.In("stubs", "TorteVo", "bin", Repo.Configuration, "net10.0");
            // UseShellExecute must be false for the output streams to be redirected.
            _server = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{dir}/TorteVo.dll\" --urls {BaseUrl} --data \"{dir}/tortevo-data.json\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // The handler runs on another thread, so Output is locked. Only standard output is
            // kept, and standard error is read just so its pipe never fills.
            _server.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.AppendLine(e.Data); };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            // Polls /connect every 200 ms for up to 300 tries, about 60 s. After that the
            // HttpRequestException passes out of the constructor.
            for (var tries = 0; ; tries++)
            {
                try { Browser.GetAsync(BaseUrl + "/connect").GetAwaiter().GetResult(); break; }
                catch (HttpRequestException) when (tries < 300) { Thread.Sleep(200); }
            }
        }

        /// <summary>What the server printed: where a guest's code would have been mailed.</summary>
        public readonly System.Text.StringBuilder Output = new System.Text.StringBuilder();

        /// <summary>The code the server printed for a guest, where the mail would have gone.</summary>
        public string MailedCode(string email)
        {
            // Output arrives asynchronously, so the search is retried up to 50 times, 100 ms
            // apart, about 5 s. The code is the last word of the matching line.
            for (var tries = 0; tries < 50; tries++, Thread.Sleep(100))
                lock (Output)
                    foreach (var line in Output.ToString().Split('\n'))
                        if (line.Contains("[mail to " + email + "]")) return line.Trim().Split(' ').Last();
            throw new TimeoutException("No code was mailed to " + email);
        }

        /// <summary>What a person does in the browser: opens a link TorteVo gave.</summary>
        public static Task<string> Open(string url) => Browser.GetStringAsync(url);

        /// <summary>The device sign-in, approved by opening its link, to a client with the token.</summary>
        public async Task<TorteVoClient> SignIn()
        {
            var anon = new TorteVoClient(BaseUrl);
            var code = await anon.StartSignIn("test box", AppInfo.ConnectorId);
            await Open(code.VerificationUriComplete);
            return new TorteVoClient(BaseUrl, (await anon.PollToken(code.Code)).AccessToken);
        }

        /// <summary>
        /// Stops the server process when the tests that share it are done.
        /// </summary>
        public void Dispose() => Repo.Stop(_server);
    }
}
