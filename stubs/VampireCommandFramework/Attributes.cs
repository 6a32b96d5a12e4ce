// Stand-in for VampireCommandFramework's attributes (chat command groups and commands).
namespace VampireCommandFramework;

[AttributeUsage(AttributeTargets.Class)]
public class CommandGroupAttribute : Attribute
{
    public CommandGroupAttribute(string name) { Name = name; }

    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Method)]
public class CommandAttribute : Attribute
{
    public CommandAttribute(string name, string usage = null, string description = null, bool adminOnly = false)
    {
        Name = name;
        Usage = usage;
        Description = description;
        AdminOnly = adminOnly;
    }

    public string Name { get; }
    public string Usage { get; }
    public string Description { get; }
    public bool AdminOnly { get; }
}
