/*
 * Holds shared compile-time constants: dotted string keys beginning with "mirror.", two integer
 * limits and a version string.
 */
namespace DraculaTrainingRoom;

public static class MirrorProtocol
{
    public const string Give         = "mirror.give";
    public const string Weapon       = "mirror.weapon";
    public const string Jewel        = "mirror.jewel";
    public const string Blood        = "mirror.blood";
    public const string FiltersGet   = "mirror.filters.get";
    public const string FiltersSet   = "mirror.filters.set";
    /// <summary>
    /// Being const, these values are copied into callers when compiled, so other assemblies must be
    /// rebuilt to see changes.
    /// </summary>
    public const int MaxTier = 3;
    public const int MaxPower = 1000;
}

public static class ModInfo
{
    public const string Version = "1.0.0";
}
