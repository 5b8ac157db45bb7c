namespace DraculaTrainingRoom.Client;

/// <summary>
/// Explicit values fix the equipment slot order, so reordering members does not change slot numbering.
/// </summary>
internal enum GearSlot
{
    Headgear  = 0,
    Chest     = 1,
    Gloves    = 2,
    Legs      = 3,
    Footgear  = 4,
    Cloak     = 5,
    Jewelry   = 6,
    Bag       = 7,
}
