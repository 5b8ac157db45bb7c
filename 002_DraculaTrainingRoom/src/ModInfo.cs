/*
 * Exposes a single version string as a compile-time constant.
 */
namespace DraculaTrainingRoom;

public static class ModInfo
{
    public const string Version = "1.0.0";
}
