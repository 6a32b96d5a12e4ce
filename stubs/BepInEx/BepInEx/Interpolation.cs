// Stand-in for BepInEx's interpolated-string log handlers (BepInEx.Core.Logging.Interpolation): they build the text
// of an interpolated LogInfo/LogWarning/... call.
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Core.Logging.Interpolation;

public class BepInExLogInterpolatedStringHandler
{
    private readonly StringBuilder _text;

    public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount, LogLevel logLevel, out bool isEnabled)
    {
        _text = new StringBuilder(literalLength + formattedCount * 8);
        // This stub always enables the handler. BepInEx enables it only when some log listener
        // takes this level, so otherwise the text is never built.
        isEnabled = true;
    }

    public void AppendLiteral(string s) => _text.Append(s);

    public void AppendFormatted<T>(T t) => _text.Append(t);

    public void AppendFormatted<T>(T t, string format) =>
        _text.Append(t is IFormattable f ? f.ToString(format, null) : t?.ToString());

    public void AppendFormatted<T>(T t, int alignment) => AppendFormatted(t, alignment, null);

    public void AppendFormatted<T>(T t, int alignment, string format) =>
        _text.AppendFormat($"{{0,{alignment}{(format == null ? "" : ":" + format)}}}", t);

    public override string ToString() => _text.ToString();
}

[InterpolatedStringHandler]
public class BepInExErrorLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
{
    public BepInExErrorLogInterpolatedStringHandler(int literalLength, int formattedCount, ManualLogSource logSource, out bool isEnabled)
        : base(literalLength, formattedCount, LogLevel.Error, out isEnabled) { }
}

[InterpolatedStringHandler]
public class BepInExWarningLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
{
    public BepInExWarningLogInterpolatedStringHandler(int literalLength, int formattedCount, ManualLogSource logSource, out bool isEnabled)
        : base(literalLength, formattedCount, LogLevel.Warning, out isEnabled) { }
}

[InterpolatedStringHandler]
public class BepInExInfoLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
{
    public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount, ManualLogSource logSource, out bool isEnabled)
        : base(literalLength, formattedCount, LogLevel.Info, out isEnabled) { }
}
