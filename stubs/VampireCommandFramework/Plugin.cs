// Stand-in for VampireCommandFramework's plugin: as in the game, it hooks the server's chat (a Harmony prefix on
// ChatMessageSystem.OnUpdate) and takes every line that starts with the command prefix, so it is not sent as chat.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace VampireCommandFramework;

[BepInPlugin("gg.deca.VampireCommandFramework", "VampireCommandFramework", "0.9.0")]
public class Plugin : BasePlugin
{
    private Harmony _harmony;

    public override void Load()
    {
        _harmony = new Harmony("gg.deca.VampireCommandFramework");
        _harmony.PatchAll(typeof(Plugin).Assembly);
    }

    public override bool Unload()
    {
        _harmony?.UnpatchSelf();
        return true;
    }

    [HarmonyPatch(typeof(ChatMessageSystem), nameof(ChatMessageSystem.OnUpdate))]
    private static class ChatMessagePatch
    {
        private static void Prefix(ChatMessageSystem __instance)
        {
            // Left as is.
            EntityManager em = __instance.EntityManager;
            foreach (Entity entity in __instance._ChatMessageQuery.ToEntityArray(Allocator.Temp))
            {
                string text = em.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString();
                if (!text.StartsWith(CommandRegistry.Prefix))
                    continue;
                FromCharacter from = em.GetComponentData<FromCharacter>(entity);
                var ctx = new ChatCommandContext(new VChatEvent(from.User, from.Character, text, em.GetComponentData<User>(from.User)));
                em.DestroyEntity(entity);
                CommandRegistry.Handle(ctx, text);
            }
        }
    }
}
