/*
 * Defines string identifiers that all share the "mirror." prefix, with filters split into separate
 * get and set names, plus two integer limits.
 */
namespace DraculaTrainingRoom;

/// <summary>Client → Server message names.</summary>
public static class MirrorProtocol
{
    public const string Give          = "mirror.give";
    public const string Weapon        = "mirror.weapon";
    public const string Jewel         = "mirror.jewel";
    public const string Blood         = "mirror.blood";
    public const string FiltersGet    = "mirror.filters.get";
    public const string FiltersSet    = "mirror.filters.set";

    /// <summary>
    /// Upper bounds exposed as plain constants; nothing in this class checks values against them.
    /// </summary>
    public const int MaxTier  = 3;
    public const int MaxPower = 1000;
}
