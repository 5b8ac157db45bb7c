using System.Collections;
using System.Linq;

namespace DraculaTrainingRoom.Client;

internal static partial class TestHarness
{
    /// <summary>The mirror's tooltips: a tab, a filter chip, an item and a jewel each show theirs.</summary>
    private static IEnumerator MirrorTips()
    {
        yield return Server("dt.tp", "680.5 25 -2823.5", "tp mirror");
        yield return new Wait(2);
        yield return Server("dt.interact", "mirror", "open mirror");
        for (int i = 0; i < 40 && !MirrorWindow.IsOpen; i++) yield return new Wait(0.25f);
        Expect(MirrorWindow.IsOpen, "mirror window open");
        while (!Catalog.Ready) yield return new Wait(0.25f);

        MirrorWindow.Gear.Slot = "All";
        MirrorWindow.Select(MirrorWindow.Tab.Gear);
        yield return new Wait(1);

        // A tab tells what its page offers.
        var tab = TargetWithText(t => t == Lang.T("tab.gear"));
        if (tab != null) yield return ShowTip(tab, "tip_tab");
        Expect(tab != null && Tooltip.TextTooltipVisible && Tooltip.TextShown.Contains(Lang.T("tip.tab.gear")), "a tab explains its page");

        // A filter chip tells what it filters.
        var best = TargetWithText(t => t == Lang.T("best"));
        if (best != null) yield return ShowTip(best, "tip_best");
        Expect(best != null && Tooltip.TextTooltipVisible && Tooltip.TextShown.Contains(Lang.T("tip.best.gear")), "a filter chip explains itself");

        // An item shows the game's item tooltip, or its name and description without one.
        var item = Tooltip.Targets().FirstOrDefault(t => t.Item).Target;
        if (item != null) yield return ShowTip(item, "tip_item");
        Expect(item != null && (Tooltip.ItemTooltipVisible || Tooltip.TextTooltipVisible), "an item shows its tooltip");

        // A jewel shows what its spell is.
        MirrorWindow.Jewels.School = "All";
        MirrorWindow.Select(MirrorWindow.Tab.Jewels);
        yield return new Wait(1);
        var jewel = Catalog.Jewels.FirstOrDefault();
        var cell = jewel == null ? null : TargetWithText(t => t == jewel.Name);
        if (cell != null) yield return ShowTip(cell, "tip_jewel");
        Expect(cell != null && Tooltip.TextTooltipVisible && Tooltip.TextShown.StartsWith(jewel.Name), "a jewel shows its spell");
        Log($"mirrortips scenario: {fails} failure(s)");
    }
}
