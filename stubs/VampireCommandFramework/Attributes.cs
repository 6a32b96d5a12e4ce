// Stand-in for VampireCommandFramework's attributes (chat command groups and commands).
namespace VampireCommandFramework;

[AttributeUsage(AttributeTargets.Class)]
public class CommandGroupAttribute : Attribute
{
    public CommandGroupAttribute(string name, string shortHand = null)
    {
        Name = name;
        ShortHand = shortHand;
    }

    public string Name { get; }
    public string ShortHand { get; }
}

[AttributeUsage(AttributeTargets.Method)]
public class CommandAttribute : Attribute
{
    public CommandAttribute(string name, string shortHand = null, string usage = null, string description = null, string id = null, bool adminOnly = false)
    {
        Name = name;
        ShortHand = shortHand;
        Usage = usage;
        Description = description;
        Id = id;
        AdminOnly = adminOnly;
    }

    public string Name { get; }
    public string ShortHand { get; }
    public string Usage { get; }
    public string Description { get; }
    public string Id { get; }
    public bool AdminOnly { get; }
}
