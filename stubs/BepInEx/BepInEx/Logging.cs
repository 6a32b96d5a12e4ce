// Stand-in for BepInEx's logging (ManualLogSource, LogLevel): each line goes to BepInEx/LogOutput.log and to
// the listeners of ManualLogSource.LineLogged (a host may print them).
using System.Runtime.CompilerServices;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug,
}

public class ManualLogSource
{
    private static readonly object FileLock = new();

    // (level, source name, text) of every line logged.
    public static event Action<LogLevel, string, string> LineLogged;

    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        string text = data?.ToString() ?? string.Empty;
        // BepInEx hands each line to its log listeners, and its disk listener writes LogOutput.log
        // under its own level filter; this stub writes every level to the file itself.
        lock (FileLock)
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"),
                $"[{level,-7}:{SourceName,10}] {text}{Environment.NewLine}");
        LineLogged?.Invoke(level, SourceName, text);
    }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void LogError([InterpolatedStringHandlerArgument("")] BepInExErrorLogInterpolatedStringHandler handler) => Log(LogLevel.Error, handler.ToString());
    public void LogWarning([InterpolatedStringHandlerArgument("")] BepInExWarningLogInterpolatedStringHandler handler) => Log(LogLevel.Warning, handler.ToString());
    public void LogInfo([InterpolatedStringHandlerArgument("")] BepInExInfoLogInterpolatedStringHandler handler) => Log(LogLevel.Info, handler.ToString());
}
