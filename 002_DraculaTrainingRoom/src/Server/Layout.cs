using Unity.Mathematics;

namespace DraculaTrainingRoom.Server;

// Coordinates of the throne room, its balcony, the arena floor and the Demise scene.
internal static class Layout {
    internal enum Zone { Balcony, Arena, Elsewhere }

    public static readonly float3 BalconySpawn = new(682f, 25f, -2827.5f);
    public static readonly float3 DraculaSpawn = new(736f, 15f, -2827.5f);
    public static readonly float3 ArenaCenter = new(720f, 15f, -2827.5f);

    /// <summary>
    /// X of the balcony's edge toward the arena.
    /// </summary>
    public const float BalconyEdgeX = 692f;
    // Anything in the throne room above this height is on the balcony.
    public const float BalconyMinHeight = 20f;

    // Where the Devourer and the Mirror stand on the balcony.
    public static readonly float3 DevourerPos = new(678.5f, 25f, -2831.5f);
    public static readonly float3 MirrorPos = new(678.5f, 25f, -2823.5f);

    /// <summary>
    /// A box on X and Z only; height splits it into balcony and arena.
    /// </summary>
    public static bool InThroneRoom(float3 p) => p.x > 640f && p.x < 770f && p.z > -2870f && p.z < -2785f;
    public static bool OnBalcony(float3 p) => InThroneRoom(p) && p.y > BalconyMinHeight;
    public static bool InArena(float3 p) => InThroneRoom(p) && p.y <= BalconyMinHeight;
    /// <summary>
    /// A 140 by 140 square around X 736, Z -2987.5, the same point as the second chunk loader.
    /// </summary>
    public static bool InDemise(float3 p) => math.abs(p.x - 736f) < 70f && math.abs(p.z - -2987.5f) < 70f;

    public static Zone Classify(float3 p) {
        // Balcony is tested first; the Demise scene counts as arena.
        return OnBalcony(p) ? Zone.Balcony : InArena(p) || InDemise(p) ? Zone.Arena : Zone.Elsewhere;
    }
}
