using System.Collections.Generic;

namespace FabConnector;

// What crosses the process boundary between the connector and a reader, as JSON: ReaderHost
// writes the request file, the reader writes the result file and prints one ReaderMessage per
// stdout line. Plain types, so the readers and the exe share them and nothing else.

/// <summary>The programs a model can be read from.</summary>
public static class Systems
{
    /// <summary>
    /// The keys that ReadRequest.System and ProbeResult.System hold; Label turns each one into the
    /// name people see.
    /// </summary>
    public static readonly string[] All = { "sds2", "tekla", "solidworks" };

    /// <summary>
    /// A key not in the list is shown as it stands, so an added system still shows something before
    /// it gets a label.
    /// </summary>
    public static string Label(string system) => system switch
    {
        "sds2" => "SDS2",
        "tekla" => "Tekla Structures",
        "solidworks" => "SolidWorks",
        _ => system,
    };
}

/// <summary>What to read, and how.</summary>
public sealed class ReadRequest
{
    public string System { get; set; } = "";
    /// <summary>"full_model", "sequences" (SDS2), "phases" or "selection" (Tekla).</summary>
    public string Scope { get; set; } = "full_model";
    public List<string>? Sequences { get; set; }
    public List<int>? Phases { get; set; }
    /// <summary>The model the person was shown; a read of another one stops.</summary>
    public string? ExpectedModel { get; set; }
    public string OutputDirectory { get; set; } = "";
    /// <summary>
    /// A cap on handled shapes for per-model tests; 0 means no cap, as in ConnectorSettings.
    /// </summary>
    public int MaxMembersForTest { get; set; }
    public string Sds2DataDirectory { get; set; } = "";
    public string Sds2BinDirectory { get; set; } = "";
    public bool ExportIfc { get; set; }
}

/// <summary>A read's outcome: the release draft, or why there is none.</summary>
public sealed class ReadResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public ReleaseContract.Release? Release { get; set; }
    public List<string> Notes { get; set; } = new();
    public string? IfcPath { get; set; }
    public string? IfcNote { get; set; }
    /// <summary>Sheet -> the PDF the reader found for it.</summary>
    public Dictionary<string, string> KnownPdfs { get; set; } = new();
    public double Seconds { get; set; }
}

/// <summary>Which program is running and what is open in it, without reading the model.</summary>
public sealed class ProbeResult
{
    public string System { get; set; } = "";
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? ErrorDetail { get; set; }
    public string? Program { get; set; }
    public string? ProgramVersion { get; set; }
    public string? ModelName { get; set; }
    public string? ModelPath { get; set; }
    public string? Repository { get; set; }
    public List<string> OpenJobs { get; set; } = new();
    public List<string> Sequences { get; set; } = new();
    public List<PhaseInfo> Phases { get; set; } = new();
    /// <summary>The program is up but has nothing open yet.</summary>
    public bool Waiting { get; set; }
    public bool CanReadSelection { get; set; }
    public int SelectedCount { get; set; }
    public string? DefaultPdfFolder { get; set; }
    public string? DefaultNcFolder { get; set; }
    /// <summary>SolidWorks: the property names in the open document, and per field what a read
    /// takes with no mapping; the mapping dialog offers them.</summary>
    public List<string> PropertyNames { get; set; } = new();
    public Dictionary<string, string> PropertyPicks { get; set; } = new();
}

/// <summary>
/// A request names phases by Number alone; Name is only for display.
/// </summary>
public sealed class PhaseInfo
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>How a reader reports as it goes.</summary>
public interface IReadProgress
{
    /// <summary>
    /// Free text, the same as a "log" ReaderMessage.
    /// </summary>
    void Log(string message);
    /// <summary>
    /// Done out of total for the named stage, the same as a "stage" ReaderMessage.
    /// </summary>
    void Stage(string stage, int done, int total);
}

/// <summary>One line of a reader's stdout: a "log" line or a "stage" count.</summary>
public sealed class ReaderMessage
{
    /// <summary>
    /// Defaults to "log", so a line that gives no type is taken as a log line. Message is filled
    /// for a log line; Stage, Done and Total are filled for a stage line.
    /// </summary>
    public string Type { get; set; } = "log";
    public string? Message { get; set; }
    public string? Stage { get; set; }
    public int Done { get; set; }
    public int Total { get; set; }
}
