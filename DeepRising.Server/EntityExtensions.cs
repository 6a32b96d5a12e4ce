/*
 * Provides generic component access on entities through Core.EntityManager. Components and dynamic
 * buffers are read and written through raw pointers and marshalled to and from managed structs,
 * with types resolved through the Il2Cpp type registry. TryRead checks that the entity exists and
 * has the component; Read, Write and WriteFirst assume the component is present. The buffer
 * helpers treat the buffer's start pointer as element 0 and step through elements by the
 * marshalled size.
 */
using System;
using DeepRising.Shared;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;

namespace DeepRising.Server;

internal static class EntityExtensions
{
    /// <summary>
    /// The same ReadWrite component type serves reads and writes; raw access uses only its
    /// TypeIndex.
    /// </summary>
    private static ComponentType TypeOf<T>() =>
        new(Il2CppInterop.Runtime.Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);

    public static bool Has<T>(this Entity entity) => Core.EntityManager.HasComponent(entity, TypeOf<T>());

    public static T Read<T>(this Entity entity) where T : struct
    {
        unsafe
        {
            // Returns a copy; changing it does not affect the entity until it is passed to Write.
            var pointer = Core.EntityManager.GetComponentDataRawRO(entity, TypeOf<T>().TypeIndex);
            return System.Runtime.InteropServices.Marshal.PtrToStructure<T>(new IntPtr(pointer));
        }
    }

    public static bool TryRead<T>(this Entity entity, out T value) where T : struct
    {
        // Returns false with a default value when the entity no longer exists or lacks T.
        value = default;
        if (!Core.EntityManager.Exists(entity) || !entity.Has<T>())
        {
            return false;
        }
        value = entity.Read<T>();
        return true;
    }

    public static void Write<T>(this Entity entity, T value) where T : struct
    {
        unsafe
        {
            var pointer = Core.EntityManager.GetComponentDataRawRW(entity, TypeOf<T>().TypeIndex);
            // The false argument overwrites the destination without first freeing what it held.
            System.Runtime.InteropServices.Marshal.StructureToPtr(value, new IntPtr(pointer), false);
        }
    }

    public static bool TryReadFirst<T>(this Entity entity, out T value) where T : struct
    {
        value = default;
        var type = TypeOf<T>().TypeIndex;
        // A missing or empty buffer returns false; otherwise element 0 is read at the buffer's
        // start.
        if (!entity.Has<T>() || Core.EntityManager.GetBufferLength(entity, type) == 0)
        {
            return false;
        }
        unsafe
        {
            value = System.Runtime.InteropServices.Marshal.PtrToStructure<T>(
                new IntPtr(Core.EntityManager.GetBufferRawRO(entity, type)));
        }
        return true;
    }

    public static T[] ReadAll<T>(this Entity entity) where T : struct
    {
        if (!entity.Has<T>())
        {
            return [];
        }
        var type = TypeOf<T>().TypeIndex;
        // The array length equals the buffer length, and element i is read at offset i times the
        // marshalled size, so with 12-byte elements index 2 starts at byte 24.
        var values = new T[Core.EntityManager.GetBufferLength(entity, type)];
        unsafe
        {
            var pointer = (byte*)Core.EntityManager.GetBufferRawRO(entity, type);
            var size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = System.Runtime.InteropServices.Marshal.PtrToStructure<T>(new IntPtr(pointer + i * size));
            }
        }
        return values;
    }

    /// <summary>
    /// Overwrites element 0 without a length check, so the buffer must already hold at least one
    /// element.
    /// </summary>
    public static void WriteFirst<T>(this Entity entity, T value) where T : struct
    {
        unsafe
        {
            var pointer = Core.EntityManager.GetBufferRawRW(entity, TypeOf<T>().TypeIndex);
            System.Runtime.InteropServices.Marshal.StructureToPtr(value, new IntPtr(pointer), false);
        }
    }

    /// <summary>
    /// Entities without a PrefabGUID are named "&lt;no prefab&gt;".
    /// </summary>
    public static string PrefabName(this Entity entity) =>
        entity.TryRead<PrefabGUID>(out var guid) ? Core.PrefabName(guid) : "<no prefab>";
}
