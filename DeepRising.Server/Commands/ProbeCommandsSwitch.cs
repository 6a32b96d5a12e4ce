using System.Reflection;
using VampireCommandFramework;

namespace DeepRising.Server.Commands;

/// <summary>
/// Lets the research commands (.fishprobe) run only while the ProbeCommands setting is on.
/// </summary>
public sealed class ProbeCommandsSwitch : CommandMiddleware
{
    /// <summary>
    /// Commands of other classes always pass. The setting is read on each call, so a change applies
    /// at once.
    /// </summary>
    public override bool CanExecute(ICommandContext ctx, CommandAttribute command, MethodInfo method)
    {
        return method.DeclaringType != typeof(ProbeCommands) || Settings.ProbeCommands;
    }
}
