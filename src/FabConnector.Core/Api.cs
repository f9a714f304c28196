using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FabConnector
{
    /// <summary>
    /// One client per address and sign-in: the token is fixed when the client is built, so a new
    /// token needs a new client. Every call except PutFile goes through Send, which turns each
    /// failure into an exception whose message can be shown as it stands.
    /// </summary>
    public sealed class TorteVoClient
    {
        // One client for the program's life, not one per request: every closed connection
        // leaves a Windows ephemeral port behind in TIME_WAIT, and a client per request
        // steadily uses them up.
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        // Uploads may not time out, and Timeout is what bounds the whole request, send to
        // answer: the ten minutes that protects an API call would abandon any upload that
        // runs longer on a slow link.
        private static readonly HttpClient _uploadHttp = new HttpClient
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        private readonly string _baseUrl;
        private readonly string? _token;

        public TorteVoClient(string baseUrl, string? token = null)
        {
            // A blank address stops here, before any request is made, rather than at the first
            // call with a URL that has no host.
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException(
                    "No TorteVo address is configured for this environment, so nothing was sent. " +
                    "This build only talks to the new TorteVo (development or its own production), " +
                    "never the current live site.");
            _baseUrl = baseUrl.TrimEnd('/');
            _token = token;
        }

        public string BaseUrl => _baseUrl;

        // ───── Authentication: device authorization flow ─────

        public Task<DeviceCode> StartSignIn(string deviceName, string connector)
            => Send<DeviceCode>(HttpMethod.Post, "/v1/connector/device-code",
                new { device_name = deviceName, connector });

        /// <summary>Returns the token once approved, null while still waiting.</summary>
        public async Task<TokenResult?> PollToken(string deviceCode)
        {
            // Any other code, and any failure without a code, passes through as the exception Send
            // raised. A 401 arrives as SignedOutException, and a 422 always carries
            // "invalid_release", so neither reaches these filters.
            try
            {
                return await Send<TokenResult>(HttpMethod.Post, "/v1/connector/token",
                    new { device_code = deviceCode });
            }
            catch (ApiException ex) when (ex.Code == "authorization_pending" || ex.Code == "slow_down")
            {
                // slow_down is handled the same as pending, so the caller decides how long to wait
                // before the next poll.
                return null;
            }
            catch (ApiException ex) when (ex.Code == "access_denied")
            {
                throw new SignInFailedException("The sign-in was denied in the browser.");
            }
            catch (ApiException ex) when (ex.Code == "expired_token")
            {
                throw new SignInFailedException("The code expired before it was approved. Sign in again.");
            }
            catch (ApiException ex) when (ex.Code == "invalid_grant")
            {
                throw new SignInFailedException("That sign-in can no longer be used. Sign in again.");
            }
        }

        public Task<GuestChallenge> GuestStart(string name, string email, string company, string deviceName)
            => Send<GuestChallenge>(HttpMethod.Post, "/v1/connector/guest/start",
                new { name, email, company_name = company, device_name = deviceName });

        public Task<GuestToken> GuestVerify(string challengeId, string code, string connector)
            => Send<GuestToken>(HttpMethod.Post, "/v1/connector/guest/verify",
                new { challenge_id = challengeId, code, connector });

        /// <summary>
        /// The query is added only when a source system is given. It is escaped, so a space or
        /// "&amp;" in it stays one value.
        /// </summary>
        public Task<ConnectorMe> Me(string? sourceSystem = null)
            => Send<ConnectorMe>(HttpMethod.Get,
                "/v1/connector/me" + (sourceSystem is not null ? $"?source_system={Uri.EscapeDataString(sourceSystem)}" : ""));

        // ───── Publishing ─────

        public Task<ReleaseInfo> Publish(string modelSourceId, string actingCompanyId, string releaseJson, string idempotencyKey)
            => Send<ReleaseInfo>(HttpMethod.Post,
                $"/v1/model-sources/{modelSourceId}/releases?acting_company_id={Uri.EscapeDataString(actingCompanyId)}",
                rawJson: releaseJson, idempotencyKey: idempotencyKey);

        // ───── Inbox ─────

        // gzip on this one and nowhere else: an extraction of a real model is a megabyte or
        // two of JSON that compresses to near nothing, and it is the only upload that is a
        // JSON body rather than a document. The drawing archive is already .zip inside, so
        // compressing that again costs time to win nothing.
        public Task<SubmissionInfo> SendToInbox(RecipientInfo to, string releaseJson, string idempotencyKey)
        {
            // Without a code, both companies go in the query, and the recipient is named by its
            // id.
            if (to.SendCode is null)
                return Send<SubmissionInfo>(HttpMethod.Post,
                    $"/v1/inbox/submissions?to_company_id={Uri.EscapeDataString(to.CompanyId)}" +
                        $"&from_company_id={Uri.EscapeDataString(to.FromCompanyId)}",
                    rawJson: releaseJson, idempotencyKey: idempotencyKey, gzip: true);
            // A code a company handed out preselects that company, so it goes in the
            // Send-Code header. The sender's company goes in the query, so TorteVo knows
            // which of the account's companies is sending.
            var query = string.IsNullOrEmpty(to.FromCompanyId) ? ""
                : $"?from_company_id={Uri.EscapeDataString(to.FromCompanyId)}";
            // With a code, the query is empty when FromCompanyId is empty.
            return Send<SubmissionInfo>(HttpMethod.Post, $"/v1/inbox/submissions{query}",
                rawJson: releaseJson, idempotencyKey: idempotencyKey, sendCode: to.SendCode,
                gzip: true);
        }

        public Task<SendCodeCompany> LookupSendCode(string code)
            => Send<SendCodeCompany>(HttpMethod.Post, "/v1/inbox/send-codes/lookup",
                new { code });

        public Task<SubmissionInfo> GetSubmission(string submissionId)
            => Send<SubmissionInfo>(HttpMethod.Get, $"/v1/inbox/submissions/{submissionId}");

        public Task<SubmissionInfo> Withdraw(string submissionId)
            => Send<SubmissionInfo>(HttpMethod.Post, $"/v1/inbox/submissions/{submissionId}/withdraw");

        public Task<FileUploadStart> StartFileUpload(string submissionId, string name, string folder)
            => Send<FileUploadStart>(HttpMethod.Post, $"/v1/inbox/submissions/{submissionId}/files/upload",
                new { name, folder });

        // By name only: the folder and file name identify the upload that was started.
        public Task<SubmissionFileInfo> CompleteFileUpload(string submissionId, string name, string folder)
            => Send<SubmissionFileInfo>(HttpMethod.Post, $"/v1/inbox/submissions/{submissionId}/files/complete",
                new { name, folder });

        // A bundle is the whole send in one file: one call asks for a place to send it, one
        // says every byte has been sent.
        public Task<UploadLinkInfo> StartBundle(string submissionId, long sizeBytes)
            => Send<UploadLinkInfo>(HttpMethod.Post, $"/v1/inbox/submissions/{submissionId}/files/bundle",
                new { size_bytes = sizeBytes });

        /// <summary>
        /// The answer may have Done false and a JobId, which is the id BundleProgress takes to
        /// follow it.
        /// </summary>
        public Task<BundleResult> CompleteBundle(string submissionId)
            => Send<BundleResult>(HttpMethod.Post,
                $"/v1/inbox/submissions/{submissionId}/files/bundle/complete");

        // How far TorteVo has got with a bundle that is still being processed.
        public Task<BundleResult> BundleProgress(string submissionId, string jobId)
            => Send<BundleResult>(HttpMethod.Get,
                $"/v1/inbox/submissions/{submissionId}/files/bundle/{jobId}");

        /// <summary>
        /// This goes through the client with no timeout, so ct is the only way to stop a transfer.
        /// Cancelling raises an OperationCanceledException, which the catch below lets through.
        /// </summary>
        public async Task PutFile(UploadLinkInfo link, string path, Action<long>? sent,
            CancellationToken ct)
        {
            // A path starting with "/" is relative to TorteVo's own address.
            var url = link.Url.StartsWith("/") ? _baseUrl + link.Url : link.Url;
            // Opened for async reads with a 64 KB buffer, the same size ProgressContent copies in.
            // Other readers may share the file; writers may not.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, true);
            using var req = new HttpRequestMessage(new HttpMethod(link.Method), url);
            // The content owns the stream from here and disposes of it with the request.
            req.Content = new ProgressContent(stream, sent);
            // The body is sent straight after the headers, without waiting for a
            // "100 Continue" from the other end.
            req.Headers.ExpectContinue = false;
            // Headers are added without validation, so values the storage side signed go out
            // exactly as given.
            foreach (var header in link.Headers)
            {
                // Content-Type belongs to the content's headers. HttpClient does not accept it
                // among the request headers, so it would be lost there.
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    req.Content.Headers.ContentType =
                        MediaTypeHeaderValue.Parse(header.Value);
                else
                    req.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            HttpResponseMessage resp;
            try { resp = await _uploadHttp.SendAsync(req, ct); }
            // Names the file, so a failure says which of the model's files was in flight.
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException($"Upload of {Path.GetFileName(path)} stopped: " +
                    (ex.InnerException?.Message ?? ex.Message));
            }
            // The response is disposed of whether it succeeded or not.
            using (resp)
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await SafeReadBody(resp);
                    // The code "upload" sets storage refusals apart from TorteVo's own errors. The
                    // body is cut to 200 characters.
                    throw new ApiException((int)resp.StatusCode, "upload",
                        $"Storage refused {Path.GetFileName(path)} " +
                        $"({(int)resp.StatusCode}): {Trim(body)}");
                }
        }

        /// <summary>
        /// A 204 returns null without reading any JSON. A 200 whose body is empty or "null" ends in
        /// the "empty answer" error instead.
        /// </summary>
        public Task<object?> SignOut() => Send<object?>(HttpMethod.Post, "/v1/connector/sign-out");

        public Task<ReleaseInfo> GetRelease(string releaseId)
            => Send<ReleaseInfo>(HttpMethod.Get, $"/v1/releases/{releaseId}");

        // A stable key for a given model and destination: retrying the same send must not
        // produce a second record.
        public static string IdempotencyKey(PublishTarget target, string releaseJson)
        {
            // The same target and JSON always give the same key: "fc-" plus the first 40 hex
            // digits (20 of the hash's 32 bytes), 43 characters in all. Any change to releaseJson,
            // even whitespace, gives a new key, so a retry must send the very same string.
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(target.ModelSourceId + "|" +
                target.CompanyId + "|" + releaseJson));
            return "fc-" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 40);
        }

        public static string IdempotencyKey(RecipientInfo to, string releaseJson)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // The "inbox|" prefix keeps these keys apart from publish keys built from the same
            // ids. SendCode is not part of the key.
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("inbox|" + to.CompanyId + "|" + to.FromCompanyId + "|" + releaseJson));
            return "fc-" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 40);
        }

        // ───── Transport ─────

        private async Task<T> Send<T>(HttpMethod method, string path, object? body = null,
            string? rawJson = null, string? idempotencyKey = null, string? sendCode = null, bool gzip = false)
        {
            using var req = new HttpRequestMessage(method, _baseUrl + path);
            // Sign-in calls run with no token, so they go without an Authorization header.
            if (_token is not null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (idempotencyKey is not null) req.Headers.Add("Idempotency-Key", idempotencyKey);
            if (sendCode is not null) req.Headers.Add("Send-Code", sendCode);
            // rawJson takes precedence over body. With neither, the request has no content.
            var json = rawJson ?? (body is not null ? JsonConvert.SerializeObject(body) : null);
            if (json is not null && gzip)
            {
                using (var zipped = new MemoryStream())
                {
                    // The GZipStream must be disposed before ToArray, because disposing writes the
                    // last block and the gzip trailer. leaveOpen keeps the MemoryStream readable
                    // afterwards.
                    using (var gz = new GZipStream(zipped,
                        CompressionLevel.Fastest, leaveOpen: true))
                    {
                        var bytes = Encoding.UTF8.GetBytes(json);
                        gz.Write(bytes, 0, bytes.Length);
                    }
                    req.Content = new ByteArrayContent(zipped.ToArray());
                    req.Content.Headers.ContentType = new MediaTypeHeaderValue(
                        "application/json") { CharSet = "utf-8" };
                    // Content-Encoding tells the server to inflate the body before reading it as
                    // JSON.
                    req.Content.Headers.ContentEncoding.Add("gzip");
                }
            }
            else if (json is not null)
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            HttpResponseMessage resp;
            // No cancellation token is passed, so a TaskCanceledException here can only come from
            // the ten-minute Timeout on _http.
            try { resp = await _http.SendAsync(req); }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException(
                    $"TorteVo at {_baseUrl} did not respond within 10 minutes. Try again.");
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException(
                    $"Could not reach TorteVo at {_baseUrl}. Check that it is running and that the " +
                    $"address in appsettings.json is right. ({ex.InnerException?.Message ?? ex.Message})");
            }

            using (resp)
            {
                // The body is read before the status is checked, so the error paths below can
                // quote it.
                var text = await SafeReadBody(resp);
                // Checked first because a 204 has no body: deserialising it would give null and
                // the "empty answer" error. For reference types the caller gets null.
                if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) return default!;
                if (resp.IsSuccessStatusCode)
                {
                    // A body of "" or "null" deserialises to null and is reported as an error
                    // rather than returned.
                    var ok = JsonConvert.DeserializeObject<T>(text);
                    if (ok is null) throw new InvalidOperationException("TorteVo sent an empty answer.");
                    return ok;
                }

                // Both values are null when the body is not one of the two shapes ParseError
                // knows. Each case then falls back to its own text.
                var (code, message) = ParseError(text);
                var status = (int)resp.StatusCode;
                switch (resp.StatusCode)
                {
                    // This is not an ApiException, so handlers that filter ApiException by code
                    // never catch an ended sign-in.
                    case System.Net.HttpStatusCode.Unauthorized:
                        throw new SignedOutException(message
                            ?? "Your TorteVo sign-in has ended. Sign in again.");
                    case System.Net.HttpStatusCode.Forbidden:
                        throw new ApiException(status, code, message
                            ?? "TorteVo did not allow that.");
                    case System.Net.HttpStatusCode.NotFound:
                        throw new ApiException(status, code, message
                            ?? $"TorteVo at {_baseUrl} does not know this request (404). It may be an older version.");
                    // The code here is always "invalid_release", replacing whatever code the body
                    // carried.
                    case (System.Net.HttpStatusCode)422:
                        throw new ApiException(status, "invalid_release",
                            $"TorteVo could not read this release: {message ?? Trim(text)}. " +
                            "The connector and TorteVo may be out of step; update the connector.");
                    case (System.Net.HttpStatusCode)429:
                        throw new ApiException(status, code, message
                            ?? "Too many attempts. Wait a few minutes and try again.");
                    // These three statuses use a fixed message and ignore any message in the body.
                    case System.Net.HttpStatusCode.BadGateway:
                    case System.Net.HttpStatusCode.ServiceUnavailable:
                    case System.Net.HttpStatusCode.GatewayTimeout:
                        throw new ApiException(status, code,
                            $"TorteVo is not answering right now ({status}). Wait a minute and try again; the " +
                            "extracted model stays loaded, so nothing needs re-running.");
                    default:
                        // Falls back to the status, its reason phrase and at most 200 characters
                        // of the body.
                        throw new ApiException(status, code,
                            message ?? $"TorteVo answered {status} {resp.ReasonPhrase}: {Trim(text)}");
                }
            }
        }

        /// <summary>
        /// Reads the two error shapes handled below. Anything else, including text that is not a
        /// JSON object, gives (null, null) rather than throwing.
        /// </summary>
        private static (string? code, string? message) ParseError(string body)
        {
            try
            {
                var root = JObject.Parse(body);
                if (root["error"] is JObject err) return ((string?)err["code"], (string?)err["message"]);

                // FastAPI validation failures: {"detail":[{"loc":[...],"msg":"..."}]}
                if (root["detail"] is JArray detail && detail.Count > 0)
                {
                    var first = detail[0];
                    var where = first["loc"] is JArray loc ? string.Join(".", loc) : "";
                    // {"detail":[{"loc":["body","parts",3],"msg":"field required"},{…}]} gives
                    // ("validation", "field required at body.parts.3 (+1 more)"). Only the first
                    // entry is spelled out.
                    return ("validation", $"{first["msg"]} at {where}" +
                        (detail.Count > 1 ? $" (+{detail.Count - 1} more)" : ""));
                }
            }
            catch { }
            return (null, null);
        }

        // A body that cannot be read is treated as empty, so the status still gets reported.
        private static async Task<string> SafeReadBody(HttpResponseMessage resp)
        {
            try { return await resp.Content.ReadAsStringAsync(); }
            catch { return ""; }
        }

        private static string Trim(string body)
        {
            // Line breaks become spaces so the message stays on one line. A 500-character body
            // comes back as its first 200 characters followed by "…".
            var s = (body ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= 200 ? s : s.Substring(0, 200) + "…";
        }
    }

    /// <summary>
    /// Code is null when the error body had none.
    /// </summary>
    public class ApiException : Exception
    {
        public int Status { get; }
        public string? Code { get; }
        public ApiException(int status, string? code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    public sealed class SignedOutException : Exception
    {
        public SignedOutException(string message) : base(message) { }
    }

    public sealed class SignInFailedException : Exception
    {
        public SignInFailedException(string message) : base(message) { }
    }

    // Transferred as a stream rather than read into memory first: a large model in one
    // byte[] costs that much address space on top of everything else. The size goes with
    // it, so the body is not sent chunked.
    public sealed class ProgressContent : HttpContent
    {
        private readonly Stream _stream;
        private readonly Action<long>? _sent;

        public ProgressContent(Stream stream, Action<long>? sent)
        {
            _stream = stream;
            _sent = sent;
        }

        /// <summary>
        /// Reports the running total after every write, so updates come at most 64 KB apart. The
        /// stream is read from its current position and never rewound.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream target, System.Net.TransportContext? context)
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            int n;
            while ((n = await _stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await target.WriteAsync(buffer, 0, n);
                total += n;
                _sent?.Invoke(total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // The full Length is declared, so the stream must be seekable and at its start, or the
            // bytes sent will not match the declared size.
            length = _stream.Length;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing of the content also disposes of the stream it was given.
            if (disposing) _stream.Dispose();
            base.Dispose(disposing);
        }
    }

}
