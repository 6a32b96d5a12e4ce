// Stand-in for VampireCommandFramework's registry (CommandRegistry, CommandMiddleware): finds the [Command] methods of
// an assembly and runs a chat line such as ".fish bait worm" - the arguments converted to the parameters' types,
// optional ones filled with their defaults, adminOnly commands refused to players who are not admins (the built-in
// middleware), a usage reply on bad arguments and an error reply when the command throws ctx.Error(...).
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace VampireCommandFramework;

public abstract class CommandMiddleware
{
    public virtual bool CanExecute(ICommandContext ctx, CommandAttribute command, MethodInfo method) => true;
}

// Refuses adminOnly commands to players who are not admins.
internal sealed class BasicAdminCheck : CommandMiddleware
{
    public override bool CanExecute(ICommandContext ctx, CommandAttribute command, MethodInfo method) => !command.AdminOnly || ctx.IsAdmin;
}

public enum CommandResult
{
    Success,
    Unmatched,
    UsageError,
    Denied,
    CommandError,
    InternalError,
}

public static class CommandRegistry
{
    public const string Prefix = ".";

    private sealed class Entry
    {
        public Assembly Assembly;
        public CommandGroupAttribute Group;
        public CommandAttribute Command;
        public MethodInfo Method;
        public ParameterInfo[] Parameters;

        public string Usage => $"{Prefix}{(Group == null ? "" : Group.Name + " ")}{Command.Name}" +
            (string.IsNullOrEmpty(Command.Usage)
                ? string.Concat(Parameters.Select(p => p.IsOptional ? $" [{p.Name}]" : $" <{p.Name}>"))
                : " " + Command.Usage);
    }

    private static readonly List<Entry> Commands = new();
    private static readonly ManualLogSource Log = new("VampireCommandFramework");

    public static List<CommandMiddleware> Middlewares { get; } = new() { new BasicAdminCheck() };

    // Registers the commands of the assembly that calls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterAll() => RegisterAll(Assembly.GetCallingAssembly());

    public static void RegisterAll(Assembly assembly)
    {
        UnregisterAssembly(assembly);
        foreach (Type type in assembly.GetTypes())
        {
            var group = type.GetCustomAttribute<CommandGroupAttribute>();
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var command = method.GetCustomAttribute<CommandAttribute>();
                ParameterInfo[] parameters = method.GetParameters();
                if (command == null || parameters.Length == 0 || !typeof(ICommandContext).IsAssignableFrom(parameters[0].ParameterType))
                    continue;
                Commands.Add(new Entry { Assembly = assembly, Group = group, Command = command, Method = method, Parameters = parameters.Skip(1).ToArray() });
            }
        }
    }

    public static void UnregisterAssembly(Assembly assembly) => Commands.RemoveAll(c => c.Assembly == assembly);

    // Runs a chat line as a command, replying to the sender where the line does not run.
    public static CommandResult Handle(ICommandContext ctx, string input)
    {
        if (input == null || !input.StartsWith(Prefix))
            return CommandResult.Unmatched;
        List<string> words = Split(input[Prefix.Length..]);
        if (words.Count == 0)
            return CommandResult.Unmatched;

        var named = new List<(Entry Entry, int Used)>();
        foreach (Entry entry in Commands)
        {
            int used = Matches(entry, words);
            if (used > 0)
                named.Add((entry, used));
        }
        if (named.Count == 0)
        {
            ctx.Reply($"<color=red>[error]</color> Command not found: {input}");
            return CommandResult.Unmatched;
        }

        foreach ((Entry entry, int used) in named.OrderByDescending(n => n.Used))
        {
            object[] arguments = Convert(ctx, entry, words.Skip(used).ToList());
            if (arguments == null)
                continue;
            if (Middlewares.Any(m => !m.CanExecute(ctx, entry.Command, entry.Method)))
            {
                ctx.Reply($"<color=red>[denied]</color> {entry.Usage}");
                return CommandResult.Denied;
            }
            return Run(ctx, entry, arguments);
        }

        ctx.Reply($"<color=red>[error]</color> Invalid usage: " + string.Join(" / ", named.Select(n => n.Entry.Usage).Distinct()));
        return CommandResult.UsageError;
    }

    private static CommandResult Run(ICommandContext ctx, Entry entry, object[] arguments)
    {
        try
        {
            object target = entry.Method.IsStatic ? null : Activator.CreateInstance(entry.Method.DeclaringType);
            entry.Method.Invoke(target, arguments);
            return CommandResult.Success;
        }
        catch (TargetInvocationException e) when (e.InnerException is CommandException error)
        {
            ctx.Reply($"<color=red>[error]</color> {error.Message}");
            return CommandResult.CommandError;
        }
        catch (TargetInvocationException e)
        {
            Log.LogError($"{entry.Usage} failed: {e.InnerException}");
            ctx.Reply("<color=red>[error]</color> An internal error occurred while running the command.");
            return CommandResult.InternalError;
        }
    }

    // How many words name the command (group and command), or 0.
    private static int Matches(Entry entry, List<string> words)
    {
        // Only the full group and command names are compared here, whereas VampireCommandFramework
        // also accepts their shorthand names.
        static bool Is(string word, string name) => string.Equals(word, name, StringComparison.OrdinalIgnoreCase);

        if (entry.Group == null)
            return Is(words[0], entry.Command.Name) ? 1 : 0;
        return words.Count >= 2 && Is(words[0], entry.Group.Name) && Is(words[1], entry.Command.Name) ? 2 : 0;
    }

    // The method's arguments from the words, or null when they do not fit.
    private static object[] Convert(ICommandContext ctx, Entry entry, List<string> words)
    {
        ParameterInfo[] parameters = entry.Parameters;
        int required = parameters.Count(p => !p.IsOptional);
        if (words.Count < required || words.Count > parameters.Length)
            return null;
        var arguments = new object[parameters.Length + 1];
        arguments[0] = ctx;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (i >= words.Count)
            {
                arguments[i + 1] = parameters[i].DefaultValue;
                continue;
            }
            if (!TryConvert(words[i], parameters[i].ParameterType, out object value))
                return null;
            arguments[i + 1] = value;
        }
        return arguments;
    }

    private static bool TryConvert(string word, Type type, out object value)
    {
        // Only built-in conversions are tried here, whereas VampireCommandFramework also uses the
        // argument converters that a registered assembly declares for its own types.
        type = Nullable.GetUnderlyingType(type) ?? type;
        value = null;
        try
        {
            if (type == typeof(string))
                value = word;
            else if (type.IsEnum)
                value = Enum.Parse(type, word, ignoreCase: true);
            else if (type == typeof(bool))
                value = bool.Parse(word);
            else
                value = System.Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
        {
            return false;
        }
    }

    // Words separated by spaces; "quoted words" stay one.
    private static List<string> Split(string text)
    {
        var words = new List<string>();
        var word = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in text)
        {
            if (c == '"')
            {
                quoted = !quoted;
                any = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any)
                    words.Add(word.ToString());
                word.Clear();
                any = false;
            }
            else
            {
                word.Append(c);
                any = true;
            }
        }
        if (any)
            words.Add(word.ToString());
        return words;
    }
}
