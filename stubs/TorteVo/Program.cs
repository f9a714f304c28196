// STAND-IN for TorteVo, the web service FabConnector sends to. Not TorteVo: a small working
// server for running and testing the connector where the real one can't be reached. It serves
// every endpoint TorteVoClient (src/FabConnector.Core/Api.cs) calls, with the
// shapes of Models.cs. Sign-in is a plain stand-in: opening the verification link approves the
// device code as the data file's person, and a guest's code is printed here where the mail
// would go. Companies, the person, model sources and send codes come from the data file
// (tortevo-data.json beside this file is an example); everything else is kept in memory and
// computed from what was sent.
//
//   dotnet stubs/TorteVo/bin/Debug/net10.0/TorteVo.dll --urls http://127.0.0.1:8000 --data stubs/TorteVo/tortevo-data.json

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddRequestDecompression();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "tortevo-data.json");
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataPath), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
           ?? throw new InvalidOperationException("The data file is empty: " + dataPath);
var app = builder.Build();
app.UseRequestDecompression();

var gate = new object();
var devices = new Dictionary<string, Device>();            // device code -> state
var challenges = new Dictionary<string, Challenge>();      // guest challenge id -> state
var sessions = new Dictionary<string, Caller>();           // access token -> who
var releases = new Dictionary<string, Sent>();             // release id -> release
var submissions = new Dictionary<string, Sent>();          // submission id -> submission
var idempotent = new Dictionary<string, string>();         // caller + key -> id
var uploads = new ConcurrentDictionary<string, byte[]>();  // upload link -> bytes put there
var uploadTargets = new Dictionary<string, (Sent Sub, string? Folder, string Name, long Size)>();
var bundles = new Dictionary<string, Bundle>();            // job id -> progress

string FileKey(string? folder, string? name) => (string.IsNullOrEmpty(folder) ? "" : folder + "/") + name;
string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
string NewId(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
IResult Error(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);
Company CompanyOf(string id) => data.Companies.First(c => c.Id == id);

// The caller behind the bearer token, or the 401 that makes the connector sign in again.
Caller? Who(HttpContext ctx)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ")) return null;
    lock (gate) return sessions.TryGetValue(header.Substring(7), out var c) && c.ExpiresAt > DateTime.UtcNow ? c : null;
}
IResult SignedOut() => Error(401, "unauthorized", "Your TorteVo sign-in has ended. Sign in again.");

// A body that is not a tortevo.release/1 answers as FastAPI's validation does.
async Task<(JsonNode? Release, IResult? Invalid)> ReadRelease(HttpContext ctx)
{
    JsonNode? body = null;
    try { body = await JsonNode.ParseAsync(ctx.Request.Body); } catch (JsonException) { }
    string? problem = body is not JsonObject ? "a JSON object is required"
        : (string?)body["contract"] != "tortevo.release/1" ? "contract must be 'tortevo.release/1'"
        : body["members"] is not JsonArray ? "members must be a list"
        : null;
    if (problem == null) return (body, null);
    var loc = problem.StartsWith("a JSON") ? new[] { "body" } : new[] { "body", problem.Split(' ')[0] };
    return (null, Results.Json(new { detail = new[] { new { loc, msg = problem, type = "value_error" } } }, statusCode: 422));
}

// ───── Device sign-in ─────

app.MapPost("/v1/connector/device-code", (HttpContext ctx, DeviceRequest req) =>
{
    var device = new Device(NewId("dc"), $"{RandomNumberGenerator.GetInt32(1000, 9999)}-{RandomNumberGenerator.GetInt32(1000, 9999)}",
        req.DeviceName ?? "", DateTime.UtcNow.AddMinutes(10));
    lock (gate) devices[device.Code] = device;
    return Results.Json(new
    {
        device_code = device.Code, user_code = device.UserCode,
        verification_uri = Base(ctx) + "/connect",
        verification_uri_complete = Base(ctx) + "/connect?code=" + device.UserCode,
        interval = 2, expires_in = 600,
    });
});

// The browser's side: opening the link approves the code as the data file's person; "deny"
// refuses it, as the real page's second button would.
app.MapGet("/connect", (string? code, bool? deny) =>
{
    if (string.IsNullOrEmpty(code))
        return Results.Content("<form>Code: <input name=code> <button>Approve</button></form>", "text/html");
    lock (gate)
    {
        var device = devices.Values.FirstOrDefault(d => d.UserCode == code && d.State == "pending");
        if (device == null) return Results.NotFound("No sign-in is waiting for code " + code + ".");
        device.State = deny == true ? "denied" : "approved";
        return Results.Text(deny == true ? "Sign-in refused." : $"{device.DeviceName} is signed in as {data.Person.Name}. You can close this page.");
    }
});

app.MapPost("/v1/connector/token", (TokenRequest req) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(req.DeviceCode ?? "", out var device) || device.State == "used")
            return Error(400, "invalid_grant", "That sign-in can no longer be used.");
        if (device.State == "denied") return Error(400, "access_denied", "The sign-in was denied.");
        if (device.ExpiresAt < DateTime.UtcNow) return Error(400, "expired_token", "The code expired.");
        if (device.State == "pending") return Error(400, "authorization_pending", "Waiting for approval in the browser.");
        device.State = "used";
        var token = NewId("tok");
        sessions[token] = new Caller(data.Person, null, DateTime.UtcNow.AddDays(30));
        return Results.Json(new { access_token = token, expires_in = 30 * 24 * 3600 });
    }
});

// ───── Guest sign-in ─────

app.MapPost("/v1/connector/guest/start", (GuestStart req) =>
{
    if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Name))
        return Error(400, "invalid_guest", "A name and an email are needed.");
    var challenge = new Challenge(NewId("gc"), RandomNumberGenerator.GetInt32(100000, 999999).ToString(),
        new GuestInfo(req.Email.Trim(), req.Name.Trim(), (req.CompanyName ?? "").Trim()), DateTime.UtcNow.AddMinutes(15));
    lock (gate) challenges[challenge.Id] = challenge;
    // Where the mail would go.
    Console.WriteLine($"[mail to {challenge.Guest.Email}] Your FabConnector code is {challenge.Code}");
    return Results.Json(new { challenge_id = challenge.Id, expires_in = 900 });
});

app.MapPost("/v1/connector/guest/verify", (GuestVerify req) =>
{
    lock (gate)
    {
        if (!challenges.TryGetValue(req.ChallengeId ?? "", out var c) || c.ExpiresAt < DateTime.UtcNow)
            return Error(400, "expired_code", "That code has expired. Ask for a new one.");
        if (c.Code != (req.Code ?? "").Trim()) return Error(400, "invalid_code", "That code is not right.");
        challenges.Remove(c.Id);
        var token = NewId("tok");
        sessions[token] = new Caller(null, c.Guest, DateTime.UtcNow.AddDays(7));
        return Results.Json(new
        {
            access_token = token, expires_in = 7 * 24 * 3600,
            guest = new { email = c.Guest.Email, name = c.Guest.Name, company_name = c.Guest.CompanyName },
        });
    }
});

// ───── Who is signed in ─────

app.MapGet("/v1/connector/me", (HttpContext ctx, string? source_system) =>
{
    var who = Who(ctx);
    if (who == null) return SignedOut();
    if (who.Guest != null)
        return Results.Json(new
        {
            guest = new { email = who.Guest.Email, name = who.Guest.Name, company_name = who.Guest.CompanyName },
            targets = Array.Empty<object>(), recipients = Array.Empty<object>(),
        });
    var person = who.Person!;
    var targets = data.ModelSources
        .Where(s => source_system == null || string.Equals(s.System, source_system, StringComparison.OrdinalIgnoreCase))
        .SelectMany(s => s.Companies.Where(c => person.Companies.Contains(c.CompanyId)).Select(c => new
        {
            model_source_id = s.Id, model_source_name = s.Name, project_name = s.ProjectName,
            company_id = c.CompanyId, company_name = CompanyOf(c.CompanyId).Name, role = c.Role,
        }));
    var recipients = person.Companies.Select(CompanyOf).SelectMany(own =>
        new[] { new { company_id = own.Id, company_name = own.Name, from_company_id = own.Id, from_company_name = own.Name, own = true } }
        .Concat(own.WorksWith.Select(CompanyOf).Select(other => new
        {
            company_id = other.Id, company_name = other.Name, from_company_id = own.Id, from_company_name = own.Name, own = false,
        })));
    return Results.Json(new { user = new { id = person.Id, name = person.Name, email = person.Email }, targets, recipients });
});

app.MapPost("/v1/connector/sign-out", (HttpContext ctx) =>
{
    if (Who(ctx) == null) return SignedOut();
    lock (gate) sessions.Remove(ctx.Request.Headers.Authorization.ToString().Substring(7));
    return Results.NoContent();
});

// ───── Publishing ─────

app.MapPost("/v1/model-sources/{id}/releases", async (HttpContext ctx, string id, string? acting_company_id) =>
{
    var who = Who(ctx);
    if (who == null) return SignedOut();
    var source = data.ModelSources.FirstOrDefault(s => s.Id == id);
    if (source == null) return Error(404, "not_found", "There is no model source " + id + ".");
    var role = source.Companies.FirstOrDefault(c => c.CompanyId == acting_company_id);
    if (who.Person == null || role == null || !who.Person.Companies.Contains(role.CompanyId))
        return Error(403, "not_allowed", "You can't publish to " + source.Name + " as that company.");
    var (release, invalid) = await ReadRelease(ctx);
    if (invalid != null) return invalid;
    lock (gate)
    {
        var key = "publish|" + who.Key + "|" + ctx.Request.Headers["Idempotency-Key"];
        if (idempotent.TryGetValue(key, out var earlier)) return Results.Json(releases[earlier].AsRelease());
        var sent = new Sent(NewId("rel"), release!, source.ProjectId, source.ProjectName + " > " + source.Name) { Status = "published" };
        releases[sent.Id] = sent;
        idempotent[key] = sent.Id;
        return Results.Json(sent.AsRelease());
    }
});

app.MapGet("/v1/releases/{id}", (HttpContext ctx, string id) =>
{
    if (Who(ctx) == null) return SignedOut();
    lock (gate)
        return releases.TryGetValue(id, out var r) ? Results.Json(r.AsRelease()) : Error(404, "not_found", "There is no release " + id + ".");
});

// ───── The inbox ─────

app.MapPost("/v1/inbox/submissions", async (HttpContext ctx, string? to_company_id, string? from_company_id) =>
{
    var who = Who(ctx);
    if (who == null) return SignedOut();
    var code = ctx.Request.Headers["Send-Code"].ToString();
    Company? to;
    if (code.Length > 0)
    {
        to = data.Companies.FirstOrDefault(c => string.Equals(c.SendCode, code, StringComparison.OrdinalIgnoreCase));
        if (to == null) return Error(404, "unknown_code", "No company has the code " + code + ".");
    }
    else to = data.Companies.FirstOrDefault(c => c.Id == to_company_id);
    // An account sends as one of its companies; a guest only by a company's code.
    var from = who.Person != null ? data.Companies.FirstOrDefault(c => c.Id == from_company_id && who.Person.Companies.Contains(c.Id)) : null;
    if (to == null) return Error(404, "not_found", "There is no company " + to_company_id + ".");
    if (who.Person != null && from == null) return Error(403, "not_allowed", "You can't send as company " + from_company_id + ".");
    if (code.Length == 0 && (from == null || (from.Id != to.Id && !from.WorksWith.Contains(to.Id))))
        return Error(403, "not_allowed", "You don't work with " + to.Name + ": ask them for their company code.");
    var (release, invalid) = await ReadRelease(ctx);
    if (invalid != null) return invalid;
    lock (gate)
    {
        var key = "inbox|" + who.Key + "|" + ctx.Request.Headers["Idempotency-Key"];
        if (idempotent.TryGetValue(key, out var earlier)) return Results.Json(submissions[earlier].AsSubmission());
        var sent = new Sent(NewId("sub"), release!, null, to.Name) { Status = "received", CompanyId = to.Id };
        submissions[sent.Id] = sent;
        idempotent[key] = sent.Id;
        return Results.Json(sent.AsSubmission());
    }
});

app.MapPost("/v1/inbox/send-codes/lookup", (HttpContext ctx, CodeLookup req) =>
{
    if (Who(ctx) == null) return SignedOut();
    var company = data.Companies.FirstOrDefault(c => string.Equals(c.SendCode, (req.Code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
    return company == null
        ? Error(404, "unknown_code", "No company has the code " + req.Code + ".")
        : Results.Json(new { company_id = company.Id, company_name = company.Name, code = company.SendCode });
});

// Every call on one submission: who may see it, and it must exist.
(Sent? Sub, IResult? Refused) Submission(HttpContext ctx, string id)
{
    if (Who(ctx) == null) return (null, SignedOut());
    lock (gate)
        return submissions.TryGetValue(id, out var s) ? (s, null) : (null, Error(404, "not_found", "There is no submission " + id + "."));
}

app.MapGet("/v1/inbox/submissions/{id}", (HttpContext ctx, string id) =>
{
    var (sub, refused) = Submission(ctx, id);
    if (refused != null) return refused;
    lock (gate) return Results.Json(sub!.AsSubmission());
});

app.MapPost("/v1/inbox/submissions/{id}/withdraw", (HttpContext ctx, string id) =>
{
    var (sub, refused) = Submission(ctx, id);
    if (refused != null) return refused;
    lock (gate)
    {
        if (sub!.Status != "received") return Error(409, "cannot_withdraw", $"It can't be withdrawn: it is {sub.Status}.");
        sub.Status = "withdrawn";
        return Results.Json(sub.AsSubmission());
    }
});

app.MapPost("/v1/inbox/submissions/{id}/files/upload", (HttpContext ctx, string id, FileRequest req) =>
{
    var (sub, refused) = Submission(ctx, id);
    if (refused != null) return refused;
    lock (gate)
    {
        var name = req.Name ?? "";
        if (sub!.Files.ContainsKey(FileKey(req.Folder, name)))
            return Results.Json(new { stored = true, upload = (object?)null, name });
        var link = "/v1/uploads/" + NewId("up");
        uploadTargets[link] = (sub, req.Folder, name, 0);
        return Results.Json(new { stored = false, upload = new { url = link, method = "PUT", headers = new Dictionary<string, string> { ["Content-Type"] = "application/octet-stream" } }, name });
    }
});

// The storage side of every upload link, file or bundle.
app.MapPut("/v1/uploads/{key}", async (HttpContext ctx, string key) =>
{
    lock (gate) if (!uploadTargets.ContainsKey("/v1/uploads/" + key)) return Results.NotFound("No upload is waiting at this link.");
    using var body = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(body);
    uploads["/v1/uploads/" + key] = body.ToArray();
    return Results.Ok();
});

app.MapPost("/v1/inbox/submissions/{id}/files/complete", (HttpContext ctx, string id, FileRequest req) =>
{
    var (sub, refused) = Submission(ctx, id);
    if (refused != null) return refused;
    lock (gate)
    {
        var link = uploadTargets.FirstOrDefault(u => u.Value.Sub == sub && u.Value.Folder == req.Folder && u.Value.Name == req.Name).Key;
        if (link == null || !uploads.TryRemove(link, out var bytes))
            return Error(409, "not_uploaded", $"{req.Name} was not uploaded.");
        uploadTargets.Remove(link);
        sub!.Files[FileKey(req.Folder, req.Name)] = bytes;
        return Results.Json(new { name = req.Name, kind = Path.GetExtension(req.Name ?? "").TrimStart('.').ToLowerInvariant(), size_bytes = bytes.LongLength, status = "stored" });
    }
});

app.MapPost("/v1/inbox/submissions/{id}/files/bundle", (HttpContext ctx, string id, BundleRequest req) =>
{
    var (sub, refused) = Submission(ctx, id);
    if (refused != null) return refused;
    var link = "/v1/uploads/" + NewId("bundle");
    lock (gate) uploadTargets[link] = (sub!, null, "", req.SizeBytes);
    return Results.Json(new { url = link, method = "PUT", headers = new Dictionary<string, string> { ["Content-Type"] = "application/zip" } });
});

// The bundle is unpacked in the background; its progress is asked for by job id.
app.MapPost("/v1/inbox/submissions/{id}/files/bundle/complete", (HttpContext ctx, string id) =>
{
    var (sub, refused) = Submission(ctx, id);
    if (refused != null) return refused;
    byte[]? zip = null;
    long announced = 0;
    lock (gate)
    {
        var link = uploadTargets.FirstOrDefault(u => u.Value.Sub == sub && u.Value.Name == "").Key;
        if (link != null && uploads.TryRemove(link, out zip)) { announced = uploadTargets[link].Size; uploadTargets.Remove(link); }
    }
    if (zip == null) return Error(409, "not_uploaded", "The bundle was not uploaded.");
    var bundle = new Bundle(NewId("job"));
    lock (gate) bundles[bundle.JobId] = bundle;
    _ = Task.Run(() => Unpack(sub!, zip, announced, bundle));
    return Results.Json(bundle.AsResult(gate));
});

app.MapGet("/v1/inbox/submissions/{id}/files/bundle/{job}", (HttpContext ctx, string id, string job) =>
{
    var (sub, refused) = Submission(ctx, id);
    if (refused != null) return refused;
    lock (gate)
        return bundles.TryGetValue(job, out var b) ? Results.Json(b.AsResult(gate)) : Error(404, "not_found", "There is no bundle job " + job + ".");
});

// Stores each entry of the zip as a file of the submission, and names each entry the release
// doesn't list, or lists with another hash.
void Unpack(Sent sub, byte[] zip, long announced, Bundle bundle)
{
    try
    {
        if (announced > 0 && zip.LongLength != announced)
            throw new InvalidDataException($"The bundle is {zip.LongLength} bytes, not the {announced} announced.");
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        var entries = archive.Entries.Where(e => !e.FullName.EndsWith("/")).ToList();
        var listed = (sub.Release["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .ToDictionary(f => FileKey((string?)f["folder"], (string?)f["name"]), f => (string?)f["sha256"] ?? "");
        lock (gate) bundle.Total = entries.Count;
        foreach (var entry in entries)
        {
            using var ms = new MemoryStream();
            using (var s = entry.Open()) s.CopyTo(ms);
            var bytes = ms.ToArray();
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            lock (gate)
            {
                if (!listed.TryGetValue(entry.FullName, out var expected)) bundle.Problems.Add(entry.FullName + " is not in the release's files");
                else if (expected != hash) bundle.Problems.Add(entry.FullName + " does not match its hash in the release");
                sub.Files[entry.FullName] = bytes;
                bundle.Stored++;
            }
        }
        lock (gate)
            foreach (var missing in listed.Keys.Where(k => entries.All(e => e.FullName != k)))
                bundle.Problems.Add(missing + " is in the release's files but not in the bundle");
    }
    catch (Exception ex) { lock (gate) bundle.Error = "The bundle could not be read: " + ex.Message; }
    lock (gate) bundle.Done = true;
}

// ───── TorteVo's own pages, as the links the connector prints ─────

// The recipient opening the submission in their inbox: from then on it can't be withdrawn.
app.MapGet("/c/{company}/import/{id}", (string company, string id) =>
{
    lock (gate)
    {
        if (!submissions.TryGetValue(id, out var sub) || sub.CompanyId != company) return Results.NotFound("No such submission.");
        if (sub.Status == "received") sub.Status = "opened";
        return Results.Text($"{sub.Title}: {sub.Summary()} ({sub.Status})");
    }
});

app.MapGet("/c/{company}/p/{project}/releases/{id}", (string company, string project, string id) =>
{
    lock (gate)
        return releases.TryGetValue(id, out var r) && r.ProjectId == project
            ? Results.Text($"{r.Title}: {r.Summary()}") : Results.NotFound("No such release.");
});

app.Run();

// ───── The data file and what is kept in memory ─────

record Data(Person Person, List<Company> Companies, List<ModelSource> ModelSources);
record Person(string Id, string Name, string Email, List<string> Companies);
record Company(string Id, string Name, string SendCode, List<string> WorksWith);
record ModelSource(string Id, string Name, string System, string ProjectId, string ProjectName, List<SourceCompany> Companies);
record SourceCompany(string CompanyId, string Role);

record DeviceRequest(string? DeviceName, string? Connector);
record TokenRequest(string? DeviceCode);
record GuestStart(string? Name, string? Email, string? CompanyName, string? DeviceName);
record GuestVerify(string? ChallengeId, string? Code, string? Connector);
record CodeLookup(string? Code);
record FileRequest(string? Name, string? Folder);
record BundleRequest(long SizeBytes);

record GuestInfo(string Email, string Name, string CompanyName);
record Caller(Person? Person, GuestInfo? Guest, DateTime ExpiresAt)
{
    public string Key => Person?.Id ?? "guest:" + Guest!.Email;
}

class Device(string code, string userCode, string deviceName, DateTime expiresAt)
{
    public string Code = code, UserCode = userCode, DeviceName = deviceName, State = "pending";
    public DateTime ExpiresAt = expiresAt;
}

record Challenge(string Id, string Code, GuestInfo Guest, DateTime ExpiresAt);

// A release published or sent: its answers are read off the release itself.
class Sent(string id, JsonNode release, string? projectId, string recipient)
{
    public string Id = id, Status = "", Recipient = recipient;
    public string? ProjectId = projectId, CompanyId;
    public JsonNode Release = release;
    public Dictionary<string, byte[]> Files = new();

    string Job => (string?)Release["source"]?["job_name"] ?? "";
    public string Title => (string?)Release["release"]?["label"] is { Length: > 0 } label ? $"{Job} — {label}" : Job;
    int Marks => (Release["members"] as JsonArray)?.Count ?? 0;
    int Pieces => (Release["members"] as JsonArray)?.Sum(m => (m?["occurrences"] as JsonArray)?.Count ?? 0) ?? 0;
    int FilesListed => (Release["files"] as JsonArray)?.Count ?? 0;
    public string Summary() => $"{Marks} marks, {Pieces} pieces, {FilesListed} files";

    public object AsRelease() => new
    {
        id = Id, title = Title, status = Status, status_text = $"Published to {Recipient}: {Summary()}", project_id = ProjectId,
    };

    public object AsSubmission() => new
    {
        id = Id, title = Title, status = Status,
        status_text = Status switch
        {
            "received" => $"In {Recipient}'s inbox: {Summary()}, {Files.Count} stored",
            "opened" => $"Opened by {Recipient}",
            _ => $"Withdrawn from {Recipient}'s inbox",
        },
        release_status = (string?)null, can_withdraw = Status == "received", project_id = ProjectId, release_id = (string?)null,
        final = Status == "withdrawn", recipient_company_name = Recipient, files_total = FilesListed,
    };
}

class Bundle(string jobId)
{
    public string JobId = jobId;
    public bool Done;
    public string? Error;
    public int Stored, Total;
    public List<string> Problems = new();

    public object AsResult(object gate)
    {
        lock (gate) return new { done = Done, job_id = JobId, error = Error, problems = Problems.ToList(), stored = Stored, total = Total };
    }
}
