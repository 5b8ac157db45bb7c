using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using StunShared.UI;
using Unity.Entities;

namespace DraculaTrainingRoom.Server;

/// <summary>
/// Player setup for the arena. The flag is saved with the world: once a player has
/// been set up, a restart will not do it again.
/// </summary>
internal static class PlayerSetup
{
    static PrefabGUID[]? locks;
    static TutorialObjectiveType allTutorials;
    static bool allTutorialsKnown;

    public static void EnsureSetUp(Entity userEntity, User user, Entity character)
    {
        // Lock buff GUIDs are looked up by name once and cached for later calls.
        if (locks is null) locks = new[] { Core.GuidByName("Buff_Progression_LockSpell1"), Core.GuidByName("Buff_Progression_LockSpell2") };

        // Locks, tutorials and the spellbook sweep run on every call, before the saved
        // once-per-player check, so they apply even to players already set up.
        foreach (var lockBuff in locks) Buffs.Remove(character, lockBuff);
        CompleteTutorials(userEntity);
        // SpellbookChecked lives only in memory, so after a restart each player is swept once
        // more.
        if (SpellbookChecked.Add(user.PlatformId)) SpellSchools.UnlockAll(userEntity, character);

        var state = ModState.Current;
        // Without loaded state nothing is recorded, so the full unlock is skipped rather than
        // repeated.
        if (state is null || state.PlayersSetUp.Contains(user.PlatformId)) return;
        PlayerOps.UnlockEverything(userEntity, character);

        state.PlayersSetUp.Add(user.PlatformId);
        state.Save();
        Core.Log.LogInfo($"dt-setup: {user.CharacterName} got every spell, passive and recipe");
    }

    static void CompleteTutorials(Entity userEntity)
    {
        if (!Ecs.Has<UserTutorialProgression>(userEntity)) return;
        if (!allTutorialsKnown)
        {
            long bits = 0;
            // ORing every enum value gives the all-done mask, built once and cached.
            foreach (var value in Enum.GetValues(typeof(TutorialObjectiveType))) bits |= Convert.ToInt64(value);
            allTutorials = (TutorialObjectiveType)Enum.ToObject(typeof(TutorialObjectiveType), bits);
            allTutorialsKnown = true;
        }

        var progression = Ecs.Read<UserTutorialProgression>(userEntity);
        // Already complete: skip the write and the log line.
        if (progression.CompletedTutorials == allTutorials) return;
        progression.CompletedTutorials = allTutorials;
        Ecs.Write(userEntity, progression);
        Core.Log.LogInfo("dt-setup: tutorials marked done");
    }

    /// <summary>players whose spellbook has been swept, to avoid redoing it each bind</summary>
    static readonly HashSet<ulong> SpellbookChecked = new();
}
