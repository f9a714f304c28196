using System.Collections.Generic;
using Newtonsoft.Json;

namespace FabConnector
{
    // ───── Sign-in ─────

    public sealed class DeviceCode
    {
        [JsonProperty("device_code")] public string Code { get; set; } = "";
        [JsonProperty("user_code")] public string UserCode { get; set; } = "";
        [JsonProperty("verification_uri")] public string VerificationUri { get; set; } = "";
        [JsonProperty("verification_uri_complete")] public string VerificationUriComplete { get; set; } = "";
        /// <summary>
        /// Stays 5 when the answer leaves interval out; ExpiresIn then stays 0.
        /// </summary>
        [JsonProperty("interval")] public int Interval { get; set; } = 5;
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
    }

    public sealed class TokenResult
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; } = "";
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
    }

    // Signing in without a TorteVo account: just a name, email, and company. This
    // answers that a code was sent; the code then goes back with GuestVerify.
    public sealed class GuestChallenge
    {
        [JsonProperty("challenge_id")] public string ChallengeId { get; set; } = "";
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
    }

    public sealed class GuestInfo
    {
        [JsonProperty("email")] public string Email { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        // No company_id: only the typed name comes back.
        [JsonProperty("company_name")] public string CompanyName { get; set; } = "";
    }

    public sealed class GuestToken
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; } = "";
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        /// <summary>
        /// Not null when the field is absent, so Guest can be read without a check.
        /// </summary>
        [JsonProperty("guest")] public GuestInfo Guest { get; set; } = new GuestInfo();
    }

    public sealed class ConnectorMe
    {
        [JsonProperty("user")] public UserInfo User { get; set; } = new UserInfo();
        /// <summary>
        /// Null when the answer has no guest field.
        /// </summary>
        [JsonProperty("guest")] public GuestInfo? Guest { get; set; }
        /// <summary>
        /// Empty rather than null when the field is absent.
        /// </summary>
        [JsonProperty("targets")] public List<PublishTarget> Targets { get; set; } = new List<PublishTarget>();
        // The companies whose inbox a model can be sent to.
        [JsonProperty("recipients")] public List<RecipientInfo> Recipients { get; set; } = new List<RecipientInfo>();
    }

    public sealed class RecipientInfo
    {
        [JsonProperty("company_id")] public string CompanyId { get; set; } = "";
        [JsonProperty("company_name")] public string CompanyName { get; set; } = "";
        // Who is sending it: echoed back on the send, so TorteVo knows which of the
        // account's companies is the sender.
        [JsonProperty("from_company_id")] public string FromCompanyId { get; set; } = "";
        [JsonProperty("from_company_name")] public string FromCompanyName { get; set; } = "";
        // own: this is the sender's own company.
        [JsonProperty("own")] public bool Own { get; set; }

        // A company code the sender entered; null sends to company_id as usual.
        [JsonIgnore] public string? SendCode { get; set; }

        // An entry for typing a code of a company not in this list, never part of
        // TorteVo's answer.
        [JsonIgnore] public bool IsEnterCode { get; set; }
        /// <summary>
        /// Leaves every id empty. Display and Describe test IsEnterCode before anything else.
        /// </summary>
        public static RecipientInfo EnterCode() => new RecipientInfo { IsEnterCode = true };

        /// <summary>
        /// The checks run in order: the code entry, then own company, then code or no code, so Own
        /// wins even when a SendCode is set. With CompanyName "North", FromCompanyName "South" and
        /// no code, this gives "North  (from South)", with two spaces before the bracket.
        /// </summary>
        public string Display => IsEnterCode
            ? "Enter a company code…"
            : Own
                ? $"{CompanyName}  (your company)"
                : SendCode is null
                    ? $"{CompanyName}  (from {FromCompanyName})"
                    : $"{CompanyName}  (code {SendCode}, from {FromCompanyName})";

        /// <summary>
        /// Uses the same order of checks as Display.
        /// </summary>
        public string Describe()
        {
            if (IsEnterCode)
                return "Sending to a company you don't work with on TorteVo yet? Ask them for " +
                    "their company code (they find it in TorteVo under Account Settings → " +
                    "Connected Software) and enter it here.";
            if (Own)
                return "Goes to your company's Import → Inbox in TorteVo. Someone there commits it " +
                    "to a project.";
            if (SendCode is null)
                return "Goes to the Import → Inbox of " + CompanyName + " in TorteVo, sent from " +
                    FromCompanyName + ". They commit it to their project, then review and accept it there.";
            return "Goes to the Import → Inbox of " + CompanyName + " in TorteVo, using the code " +
                "they gave you, sent from " + FromCompanyName + ". You can withdraw it until " +
                "someone there opens it.";
        }
    }

    public sealed class SendCodeCompany
    {
        [JsonProperty("company_id")] public string CompanyId { get; set; } = "";
        [JsonProperty("company_name")] public string CompanyName { get; set; } = "";
        [JsonProperty("code")] public string Code { get; set; } = "";
    }

    // One file, one place to send it: the URL, the method, and the headers to send with
    // it. Headers is a dictionary rather than fixed names, so a storage backend that wants
    // more than a plain PUT needs no change here.
    public sealed class UploadLinkInfo
    {
        [JsonProperty("url")] public string Url { get; set; } = "";
        /// <summary>
        /// PUT when the answer names no method. PutFile uses this value as it stands.
        /// </summary>
        [JsonProperty("method")] public string Method { get; set; } = "PUT";
        /// <summary>
        /// Empty when absent, so PutFile's loop over Headers needs no null check.
        /// </summary>
        [JsonProperty("headers")] public Dictionary<string, string> Headers { get;  set; } = new Dictionary<string, string>();
    }

    public sealed class BundleResult
    {
        /// <summary>
        /// Defaults to true, so an answer without done reads as finished.
        /// </summary>
        [JsonProperty("done")] public bool Done { get; set; } = true;
        [JsonProperty("job_id")] public string? JobId { get; set; }
        [JsonProperty("error")] public string? Error { get; set; }
        /// <summary>
        /// Empty when absent.
        /// </summary>
        [JsonProperty("problems")] public List<string> Problems { get; set; } = new List<string>();
        [JsonProperty("stored")] public int Stored { get; set; }
        [JsonProperty("total")] public int Total { get; set; }
    }

    public sealed class FileUploadStart
    {
        [JsonProperty("stored")] public bool Stored { get; set; }
        /// <summary>
        /// Null when the answer carries no upload link.
        /// </summary>
        [JsonProperty("upload")] public UploadLinkInfo? Upload { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
    }

    public sealed class SubmissionFileInfo
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("kind")] public string Kind { get; set; } = "";
        /// <summary>
        /// A long, so sizes over 2 GiB fit.
        /// </summary>
        [JsonProperty("size_bytes")] public long SizeBytes { get; set; }
        [JsonProperty("status")] public string Status { get; set; } = "";
    }

    // ───── Who is signed in, and where a release can go ─────

    public sealed class UserInfo
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("email")] public string Email { get; set; } = "";

        // How the person is named on screen, in the log and in the saved sign-in.
        public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} ({Email})";
    }

    // One model source the person may publish to, and the company they publish as.
    public sealed class PublishTarget
    {
        [JsonProperty("model_source_id")] public string ModelSourceId { get; set; } = "";
        [JsonProperty("model_source_name")] public string ModelSourceName { get; set; } = "";
        [JsonProperty("project_name")] public string ProjectName { get; set; } = "";
        [JsonProperty("company_id")] public string CompanyId { get; set; } = "";
        [JsonProperty("company_name")] public string CompanyName { get; set; } = "";
        [JsonProperty("role")] public string Role { get; set; } = "";
    }

    public sealed class ReleaseInfo
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("title")] public string Title { get; set; } = "";
        [JsonProperty("status")] public string Status { get; set; } = "";
        [JsonProperty("status_text")] public string StatusText { get; set; } = "";
        [JsonProperty("project_id")] public string ProjectId { get; set; } = "";
    }

    // A release sent to a company's inbox, and where it has got to there.
    public sealed class SubmissionInfo
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("title")] public string Title { get; set; } = "";
        [JsonProperty("status")] public string Status { get; set; } = "";
        [JsonProperty("status_text")] public string StatusText { get; set; } = "";
        // The release it was committed as, once someone there has committed it.
        [JsonProperty("release_status")] public string? ReleaseStatus { get; set; }
        [JsonProperty("can_withdraw")] public bool CanWithdraw { get; set; }
        [JsonProperty("project_id")] public string? ProjectId { get; set; }
        [JsonProperty("release_id")] public string? ReleaseId { get; set; }
        // Nothing more will happen to it, so it needs no further checks.
        [JsonProperty("final")] public bool IsFinal { get; set; }
        [JsonProperty("recipient_company_name")] public string? RecipientCompanyName { get; set; }
        [JsonProperty("files_total")] public int FilesTotal { get; set; }
    }
}
