// Stand-in for VampireCommandFramework's command context (ChatCommandContext, VChatEvent, CommandException): who sent
// the line, and replies that go back to that player as system chat messages through the game's ServerChatUtils.
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace VampireCommandFramework;

public interface ICommandContext
{
    bool IsAdmin { get; }

    string Name { get; }

    void Reply(string message);

    CommandException Error(string message);
}

public class CommandException : Exception
{
    public CommandException(string message) : base(message) { }
}

// A chat line of a player, as the game's chat system received it.
public class VChatEvent
{
    public VChatEvent(Entity senderUserEntity, Entity senderCharacterEntity, string message, User user)
    {
        SenderUserEntity = senderUserEntity;
        SenderCharacterEntity = senderCharacterEntity;
        Message = message;
        User = user;
    }

    public Entity SenderUserEntity { get; }
    public Entity SenderCharacterEntity { get; }
    public string Message { get; }
    public User User { get; }
}

public class ChatCommandContext : ICommandContext
{
    public ChatCommandContext(VChatEvent e) { Event = e; }

    public VChatEvent Event { get; }

    public bool IsAdmin => Event.User.IsAdmin;

    public string Name => Event.User.CharacterName.ToString();

    public void Reply(string message)
    {
        FixedString512Bytes text = message;
        ServerChatUtils.SendSystemMessageToClient(ServerWorld().EntityManager, Event.User, ref text);
    }

    public CommandException Error(string message) => new(message);

    private static World ServerWorld() =>
        World.s_AllWorlds.FirstOrDefault(w => w.Name == "Server") ?? throw new InvalidOperationException("no Server world");
}
