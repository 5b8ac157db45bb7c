using ProjectM;
using ProjectM.Gameplay.Systems;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using HarmonyLib;

namespace DraculaTrainingRoom.Server;

// Runs before the vanilla warp-rift system: the end-game exit buff's ActivateDraculaWarpRift
// marker is taken away from vanilla, and the arena is reset for the player who used the portal.
[HarmonyPatch(typeof(ActivateDraculaWarpRiftSystem), nameof(ActivateDraculaWarpRiftSystem.OnUpdate))]
static class EndGamePortal {
    static EntityQuery query;
    static PrefabGUID exitBuff;

    /// <summary>
    /// Does nothing until Core is ready; any failure is logged so the vanilla system still runs.
    /// </summary>
    static void Prefix() {
        if (!Core.Ready)
            return;
        try {
            // The exit buff's GUID is looked up by name once; a hash of zero means it has not been
            // resolved yet.
            exitBuff = exitBuff.GuidHash != 0 ? exitBuff : Core.GuidByName("AB_Interact_WarpRift_EndGame_Exit_Buff");
            if (query == default)
                query = Ecs.Query(EntityQueryOptions.Default, new[] { typeof(ActivateDraculaWarpRift), typeof(PrefabGUID), typeof(Buff) });

            foreach (var marker in Ecs.ToList(query)) {
                // Other warp-rift buffs are left to the game.
                if (Ecs.Guid(marker) != exitBuff)
                    continue;

                var character = Ecs.Read<Buff>(marker).Target;
                // Removing the marker before vanilla's OnUpdate keeps the game from acting on this
                // portal use.
                Ecs.Remove<ActivateDraculaWarpRift>(marker);
                Core.Log.LogInfo("dt-arena: end-game portal used");
                Arena.RequestReset(character, "took the return portal");
            }
        } catch (System.Exception failure) {
            Core.Log.LogError($"end-game portal: {failure}");
        }
    }
}
