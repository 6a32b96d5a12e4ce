/*
 * Keeps the game's own input from reacting to clicks on the bait interface. It does this by
 * registering two instances of the chat system's ChatFocusedInputContext with that system's
 * InputActionSystem, and removes them again when blocking ends. Set is meant to be called
 * repeatedly with the wanted state, and it only acts when that state changes. The contexts, their
 * owner and the input system are built once per world and reused for each add and remove. Any
 * exception logs the step that failed and disables the class for the rest of the session.
 */
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.Client;


internal static class GameplayClickBlock
{
    /// <summary>
    /// One copy of the context is registered at each of these orders, so one sits well before and
    /// one well after any context of smaller magnitude.
    /// </summary>
    private const int EarlyOrder = -1000;
    private const int LateOrder = 1000;

    private static World? _world;
    private static InputActionSystem? _input;
    private static IInputContext? _early;
    private static IInputContext? _late;
    private static Il2CppSystem.Object? _owner;
    private static ClientChatSystem.ChatFocusedInputContext? _earlyObject;
    private static ClientChatSystem.ChatFocusedInputContext? _lateObject;
    private static bool _active;
    /// <summary>
    /// Set by any exception in Set; from then on every call returns at once.
    /// </summary>
    private static bool _failed;
    private static bool _logged;

    public static void Set(World? world, bool block)
    {
        if (_failed)
        {
            return;
        }

        try
        {
            // A different world, null included, discards the cached input system and marks nothing
            // as registered, so the next blocking call rebuilds everything against the new world's
            // chat system.
            if (!ReferenceEquals(world, _world))
            {
                _world = world;
                _input = null;
                _active = false;
            }

            // Calling with the state already in force does nothing, which is why callers can pass
            // the wanted state every frame.
            if (block == _active)
            {
                return;
            }

            // A missing or destroyed world leaves the state unchanged, so the same request is
            // retried on a later call.
            if (world is null || !world.IsCreated)
            {
                return;
            }

            // Each throw below is caught at the end of Set, and _step names the stage in the log.
            if (_input is null)
            {
                _step = "finding the chat system";
                var chat = world.GetExistingSystemManaged<ClientChatSystem>()
                    ?? throw new System.InvalidOperationException("the world has no chat system");
                _input = chat._InputActionSystem
                    ?? throw new System.InvalidOperationException("the chat system has no input system yet");

                _step = "making the contexts";
                _earlyObject = new ClientChatSystem.ChatFocusedInputContext();
                _lateObject = new ClientChatSystem.ChatFocusedInputContext();
                // The interface wrappers are built over the same native objects and are kept in
                // fields, so RemoveInputContext receives the very instances that were added.
                _early = new IInputContext(_earlyObject.Pointer);
                _late = new IInputContext(_lateObject.Pointer);
                // The chat system, as a plain Il2Cpp object, is passed as the owner of both
                // registrations.
                _owner = chat.Cast<Il2CppSystem.Object>();
            }

            _step = block ? "registering" : "unregistering";
            var owner = _owner!;
            if (block)
            {
                _input.AddInputContext(_early!, owner, EarlyOrder);
                _input.AddInputContext(_late!, owner, LateOrder);
            }
            else
            {
                _input.RemoveInputContext(_early!);
                _input.RemoveInputContext(_late!);
            }

            // This is only recorded after both calls return; if either throws, _failed stops any
            // further attempt instead.
            _active = block;
            if (!_logged)
            {
                _logged = true;
                // The count is every context the input system holds, not just these two.
                Plugin.Verbose($"Clicks on the bait interface are kept from the game through {_input._InputContexts.Count} input contexts.");
            }
        }
        catch (System.Exception exception)
        {
            _failed = true;
            Plugin.Logger.LogError($"Could not keep clicks on the bait interface from the game ({_step}): {exception}");
        }
    }

    /// <summary>
    /// Updated before each risky stage of Set so the error message says how far it got.
    /// </summary>
    private static string _step = "starting";
}
