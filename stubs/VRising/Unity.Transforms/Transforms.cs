// Stand-in for Unity.Transforms (the position components of entities).
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms;

public struct Translation : IComponentData
{
    public float3 Value;
}

public struct LocalTransform : IComponentData
{
    public float3 Position;
    public float Scale;
}

public struct LocalToWorld : IComponentData
{
    public float4x4 Value;
}
