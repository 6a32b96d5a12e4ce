// Stand-in for the V Rising client's start (game code that cannot be had here): the client world with its systems
// in the game's order, the game's UI, joining and leaving a server and the frames. A host calls Create, then Join,
// then Frame.
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Network;
using Unity.Entities;
using UnityEngine;

namespace ProjectM
{
    public static class ClientWorld
    {
        // The client world as the game makes it, with its UI built.
        public static World Create(string name = "Client_0")
        {
            var world = new World(name);
            world.GetOrCreateSystemManaged<ReceivePacketSystem>();
            world.GetOrCreateSystemManaged<PrefabCollectionSystem>();
            world.GetOrCreateSystemManaged<GameDataSystem>();
            world.GetOrCreateSystemManaged<SetupServerSettings>();
            world.GetOrCreateSystemManaged<BuffBarDataSystem>();
            world.GetOrCreateSystemManaged<InputActionSystem>();
            world.GetOrCreateSystemManaged<ClientChatSystem>();
            world.GetOrCreateSystemManaged<UIDataSystem>();
            world.GetOrCreateSystemManaged<BuffBarSystem>();
            world.GetOrCreateSystemManaged<FullscreenMenuMapper>();
            world.GetOrCreateSystemManaged<MapMenuMapper>();
            world.GetOrCreateSystemManaged<PrisonSubMenuMapper>();
            world.GetOrCreateSystemManaged<SendNetworkEventSystem>();
            ClientHud.Build(world);
            return world;
        }

        // Joins the server (as the main menu does) and makes the local user and character it hands the client.
        public static void Join(World world, string host, ushort port)
        {
            ConnectAddress address = ConnectAddress.CreateSteamIPv4(host, port);
            MainMenuNewView menu = Resources.FindObjectsOfTypeAll<MainMenuNewView>().First();
            menu.JoinGame(address, address);
            EntityManager entities = world.EntityManager;
            Entity user = entities.CreateEntity();
            entities.AddComponentData(user, new LocalUser());
            entities.AddComponentData(user, new NetworkId { Normal = 1 });
            Entity character = entities.CreateEntity();
            entities.AddComponentData(character, new LocalCharacter());
        }

        // Leaves the server (as the game's menu does): the connection closes and the main menu shows again.
        public static void Leave()
        {
            ClientConnection.Close();
            Resources.FindObjectsOfTypeAll<MainMenuNewView>().First().gameObject.SetActive(true);
        }

        // One frame: the scripts' updates, the world's systems, the late updates and the drawing.
        public static void Frame(World world, float deltaTime) => FrameLoop.Step(deltaTime, world.Update);
    }
}
