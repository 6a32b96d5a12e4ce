/*
 * Appends a readable line for each listed component type that an entity carries. Append walks the
 * fixed type list and calls AppendType for each type, which skips absent types and reads present
 * ones through raw read-only memory, either as one component or element by element for buffers.
 * Each read is copied into the managed struct by marshalling and rendered by the recursive Format.
 * Failures are caught per type, so one unreadable type does not stop the rest.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Server.Probe
{
    /// <summary>
    /// Reads a fixed set of component types from an entity through the typed
    /// surface (`Il2CppType.From`) and raw read-only data access, marshalling
    /// each value or buffer element into its managed struct for printing.
    /// </summary>
    static class ComponentDump
    {
        /// <summary>
        /// Lines appear in this array's order. Buffer element types are read element by element and
        /// the rest as single components; a type the entity lacks adds no line.
        /// </summary>
        static readonly Type[] DetailTypes =
        {
            typeof(LifeTime),
            typeof(ProjectM.Gameplay.Scripting.Script_CreateGameplayEventOnTickRandomChance_DataServer),
            typeof(CreateGameplayEventsOnTick),
            typeof(CreateGameplayEventsOnSpawn),
            typeof(CreateGameplayEventsOnDestroy),
            typeof(CreateGameplayEventsOnHit),
            typeof(ApplyBuffOnGameplayEvent),
            typeof(RemoveBuffOnGameplayEventEntry),
            typeof(DestroyOnGameplayEvent),
            typeof(DropFromTablesOnGameplayEvent),
            typeof(GameplayEventListeners),
            typeof(AbilityCastTimeData),
            typeof(AbilitySpawnPrefabOnCast),
            typeof(AbilityGroupStartAbilitiesBuffer),
            typeof(ReplaceAbilityOnSlotBuff),
            typeof(DestroyBuffOnMove),
            typeof(TravelToTarget),
            typeof(ItemDataDropGroupBuffer),
            typeof(DestroyAfterDuration),
            typeof(UnitRespawnTime),
            typeof(RecipeData),
            typeof(RecipeRequirementBuffer),
            typeof(RecipeOutputBuffer),
            typeof(RecipeLinkBuffer),
            typeof(RefinementstationRecipesBuffer),
            typeof(WorkstationRecipesBuffer),
            typeof(FeedPrisoner),
            typeof(ItemData),
        };

        /// <summary>
        /// Format expands struct fields only while depth is below 2: top-level fields render at
        /// depth 1, their struct fields at depth 2 show only a type name.
        /// </summary>
        private const int MaxNestingDepth = 2;

        public static void Append(StringBuilder output, Entity entity)
        {
            foreach (Type type in DetailTypes)
            {
                // Per-type try, so a failure becomes a "!" line with the exception type and
                // message and the loop moves on to the next type.
                try
                {
                    AppendType(output, entity, type);
                }
                catch (Exception exception)
                {
                    output.AppendLine($"    {type.Name}: ! {exception.GetType().Name}: {exception.Message}");
                }
            }
        }

        private static unsafe void AppendType(StringBuilder output, Entity entity, Type type)
        {
            // Maps the managed struct to the game's component type, so the presence check and raw
            // reads below use its type index.
            var componentType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.From(type));
            var manager = Core.EntityManager;
            if (!manager.HasComponent(entity, componentType))
            {
                return;
            }

            if (!componentType.IsBuffer)
            {
                // The pointer addresses the component's own bytes; PtrToStructure builds a boxed
                // managed copy, so the struct's layout must match the stored data.
                void* address = manager.GetComponentDataRawRO(entity, componentType.TypeIndex);
                object value = Marshal.PtrToStructure(new IntPtr(address), type);
                output.AppendLine($"    {type.Name}: {Format(value, 0)}");
                return;
            }

            // Elements are read at a stride of Marshal.SizeOf(type): three 8-byte elements sit at
            // offsets 0, 8 and 16, and each line is tagged with its index.
            int count = manager.GetBufferLength(entity, componentType.TypeIndex);
            int elementSize = Marshal.SizeOf(type);
            byte* start = (byte*)manager.GetBufferRawRO(entity, componentType.TypeIndex);
            for (int index = 0; index < count; index++)
            {
                void* address = start + index * elementSize;
                object value = Marshal.PtrToStructure(new IntPtr(address), type);
                output.AppendLine($"    {type.Name}[{index}]: {Format(value, 0)}");
            }
        }

        /// <summary>
        /// Renders a marshalled value: prefab guids resolve to their names,
        /// entities are shown by index, primitives and enums as text and nested
        /// structs field by field up to the nesting depth.
        /// </summary>
        private static string Format(object value, int depth)
        {
            // Reference-typed fields can yield null during the recursion.
            if (value == null)
            {
                return "null";
            }

            if (value is PrefabGUID guid)
            {
                // A hash of 0 prints "-" instead of a name lookup.
                return guid.GuidHash == 0 ? "-" : Core.PrefabName(guid);
            }

            if (value is Entity entity)
            {
                return $"Entity({entity.Index})";
            }

            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum)
            {
                return value.ToString();
            }

            // Reference types, and structs at the depth limit, show only their type name.
            if (!type.IsValueType || depth >= MaxNestingDepth)
            {
                return type.Name;
            }

            var parts = new System.Collections.Generic.List<string>();
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                parts.Add($"{field.Name}={Format(field.GetValue(value), depth + 1)}");
            }
            // A struct with no public instance fields shows its type name; otherwise the output
            // looks like "{A=1, B=-}".
            return parts.Count == 0 ? type.Name : "{" + string.Join(", ", parts) + "}";
        }

    }
}
