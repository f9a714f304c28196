using System;
using System.IO;
using System.Text;

namespace FabConnector;

/// <summary>
/// The connector's log: one file per name ("connector", "headless", "reader_tekla", …) under the
/// log folder, so a reader process never writes into the monitor's file. Nothing goes to the
/// console: a reader's stdout carries its progress messages and nothing else.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Orders writes between threads of this process. Each process writes to its own file by name.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>The file being written, or null before <see cref="Init"/>.</summary>
    public static string? LogPath { get; private set; }

    public static void Init(string logDirectory, string name)
    {
        try
        {
            Directory.CreateDirectory(logDirectory);
            LogPath = Path.Combine(logDirectory, name + ".log");
            // LogPath is set first, or Write would drop this opening line.
            Info($"{AppInfo.Name} {AppInfo.Version} started ({name}).");
        }
        catch
        {
            // A log that can't be opened must not stop the connector.
            LogPath = null;
        }
    }

    public static void Info(string message) => Write("INFO ", message);

    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message, Exception? ex) =>
        Write("ERROR", ex == null ? message : message + " " + ex);

    /// <summary>A file of its own beside the log, so a crash is found without reading the whole log.</summary>
    public static void WriteCrash(Exception? ex)
    {
        try
        {
            // Before Init, or when Init failed, the crash file goes to the temp folder under the
            // app's name.
            var folder = LogPath != null ? Path.GetDirectoryName(LogPath)! : Path.GetTempPath();
            var name = LogPath != null ? Path.GetFileNameWithoutExtension(LogPath) : AppInfo.Name;
            File.WriteAllText(Path.Combine(folder, $"crash-{name}-{DateTime.Now:yyyyMMdd-HHmmss}.txt"),
                $"{AppInfo.Name} {AppInfo.Version}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n{ex?.ToString() ?? "unknown error"}\r\n");
        }
        catch { }
    }

    static void Write(string level, string message)
    {
        // Called before Init (settings that can't be read warn first): nowhere to write yet.
        if (LogPath == null) return;
        try
        {
            // The file is opened and closed for every line, so it is never held open between
            // writes. A failed write is dropped, just as a log that can't be opened is.
            lock (Gate)
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}\r\n", Encoding.UTF8);
        }
        catch { }
    }
}
