/*
 * After each update of the salvage station menu, the Instant Devourer's processing timer is set
 * from its input inventory. This applies only while the menu is open and the target workstation's
 * GUID hash matches InstantDevourer. The timer shows Delay while any slot holds a nonzero item
 * type with a positive amount, and empty text otherwise. The text is written only when it differs
 * from what is shown.
 */
using System;
using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using UnityEngine;

namespace DraculaTrainingRoom.Client;

// The Instant Devourer's salvage menu shows a processing time: "1s" while its
// input inventory holds items, nothing otherwise.
[HarmonyPatch(typeof(SalvagestationSubMenuMapper), "OnUpdate")]
internal static class DevourerTimer
{
  private const int InstantDevourer = -1719849142;
  private const string Delay = "1s";
  private static int logs;

  private static void Postfix(SalvagestationSubMenuMapper __instance)
  {
    try
    {
      Ecs.World = __instance.World;
      var menu = __instance._Menu;
      if (menu == null || !menu.gameObject.activeInHierarchy || menu.RefinementProgress == null) return;
      var workstation = __instance.GetTargetWorkstationEntity();
      if (!Ecs.Exists(workstation) || Ecs.Guid(workstation).GuidHash != InstantDevourer
        || !Ecs.Has<Salvagestation>(workstation)) return;

      var input = Ecs.Read<Salvagestation>(workstation).InputInventoryEntity._Entity;
      var loaded = false;
      // An input inventory that is missing, or has no buffer, counts as empty, so the timer is
      // cleared.
      if (Ecs.Exists(input) && Ecs.Has<InventoryBuffer>(input))
        foreach (var slot in Ecs.Buffer<InventoryBuffer>(input))
          if (slot.ItemType.GuidHash != 0 && slot.Amount > 0) { loaded = true; break; }

      var timer = menu.RefinementProgress.Timer;
      var expected = loaded ? Delay : "";
      if (timer.GetText() != expected) timer.ForceSet(expected);
    }
    catch (Exception e)
    {
      // Failures are swallowed; only the first three are logged, so a failure that repeats each
      // frame cannot flood the log.
      if (logs++ < 3) Core.Log.LogWarning($"devourer timer: {e.Message}");
    }
  }
}
