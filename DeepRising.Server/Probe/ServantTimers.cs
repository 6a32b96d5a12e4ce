using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using ProjectM;
using Unity.Collections;
using Unity.Entities;
using ComponentType = Unity.Entities.ComponentType;

namespace DeepRising.Server.Probe;

/// <summary>Sets the flag in <see cref="SyncedServerDebugSettings" /> that turns the servants' timers off</summary>
internal static class ServantTimers
{
    /// <summary>
    /// nameof keeps the offset lookup tied to the real field name if it is renamed.
    /// </summary>
    private const string FieldName = nameof(SyncedServerDebugSettings.ServantTimersDisabled);

    /// <summary>Writes the flag, returning whether the server's settings entity is there to be written to</summary>
    public static unsafe bool TrySet(bool disabled)
    {
        var type = new ComponentType(Il2CppType.Of<SyncedServerDebugSettings>(), ComponentType.AccessMode.ReadWrite);

        var builder = new EntityQueryBuilder(Allocator.Temp)
                     .AddAll(type);

        var query = Core.EntityManager.CreateEntityQuery(ref builder);

        var settings = query.ToEntityArray(Allocator.Temp);

        try
        {
            // Without a settings entity, nothing is written.
            if (settings.Length == 0) return false;

            var raw = (byte*)Core.EntityManager.GetComponentDataRawRW(settings[0], type.TypeIndex);
            // Only the flag's single byte is set, at its offset within the component's raw data;
            // the rest of the component is left untouched.
            raw[(int)Marshal.OffsetOf<SyncedServerDebugSettings>(FieldName)] = (byte)(disabled ? 1 : 0);

            return true;
        }
        finally
        {
            // All three are freed on every return, including the early false.
            settings.Dispose();
            query.Dispose();
            builder.Dispose();
        }
    }
}
