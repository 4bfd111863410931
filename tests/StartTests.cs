/*
 * Checks what the plugin sets up when Jotunn reports the vanilla prefabs: bound settings, English
 * and Turkish strings, the Harmony patches it owns, the chest piece on the Hammer table and the
 * two vehicle prefabs. FireAgain subscribes the plugin's AddPiece through reflection and raises
 * the event again, so tests that change settings or remove the wood chest prefab see a new
 * registration. Those tests then read the last Hammer entry of that name. Plugin settings are
 * static, so each test restores its changes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using SonsuzSandik;
using UnityEngine;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Each test starts from a reset world.
    /// </summary>
    public StartTests() => World.Reset();

    static List<GameObject> Hammer => PieceManager.Instance.GetPieceTable("Hammer").m_pieces;

    /// <summary>Runs AddPiece again as Jotunn's event does, after the world or settings changed.</summary>
    static void FireAgain()
    {
        // AddPiece is bound by name on World.Plugin, then Host raises the event that calls it.
        PrefabManager.OnVanillaPrefabsAvailable += (Action)Delegate.CreateDelegate(typeof(Action), World.Plugin, "AddPiece");
        Host.VanillaPrefabsAvailable();
    }

    [Fact]
    public void StartBindsLocalizesPatchesAndRegisters()
    {
        // Every setting is bound and holds its default.
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
        // Settings are found by reflecting over the static non-public fields whose type is a
        // config entry; adding or removing a setting changes 23.
        Assert.Equal(23, entries.Count);
        // A default equal to the current value shows that no earlier test left a setting changed.
        Assert.All(entries, e => Assert.Equal(e.DefaultValue, e.BoxedValue));

        Localization loc = Localization.instance;
        // Each token between the | separators is localized in place, so one call checks six
        // strings.
        Assert.Equal("Endless Chest|A mighty chest with unlimited storage.|Mercedes-Benz GLS 580|Vroom.|Boeing 747|Short take-off jumbo jet.",
            loc.Localize("$piece_sonsuzsandik|$piece_sonsuzsandik_desc|$piece_renvora_car|$piece_renvora_car_desc|$piece_renvora_747|$piece_renvora_747_desc"));
        // Localization.instance is shared, so the language is set back to English in finally.
        loc.SetLanguage("Turkish");
        try { Assert.Equal("Sonsuz Sandık|Vınnn.|Kısa pistten kalkan jumbo jet.", loc.Localize("$piece_sonsuzsandik|$piece_renvora_car_desc|$piece_renvora_747_desc")); }
        finally { loc.SetLanguage("English"); }

        // Every Harmony patch in the assembly is applied.
        Assert.Equal("Chat.HasFocus GameCamera.GetCameraPosition Inventory.CanAddItem Inventory.Changed Inventory.FindEmptySlot "
            + "Inventory.HaveEmptySlot Inventory.SetHeight InventoryGrid.UpdateGui InventoryGui.Hide InventoryGui.UpdateContainer "
            + "KeyboardShortcut.IsDown KeyboardShortcut.IsPressed KeyboardShortcut.IsUp ZInput.GetButton ZInput.GetButtonDown "
            + "ZInput.GetButtonUp ZInput.GetKey ZInput.GetKeyDown ZInput.GetKeyUp",
            string.Join(" ", Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal)));

        // The chest: a clone of the blackmetal chest with the wood chest's recipe and station.
        GameObject chest = PrefabManager.Instance.GetPrefab(Plugin.PieceName);
        // The chest is registered as a Hammer piece and keeps its WearNTear component.
        Assert.Contains(chest, Hammer);
        Assert.NotNull(chest.GetComponent<WearNTear>());
        Piece piece = chest.GetComponent<Piece>();
        Assert.Equal(("$piece_sonsuzsandik", "$piece_sonsuzsandik_desc", Piece.PieceCategory.Furniture), (piece.m_name, piece.m_description, piece.m_category));
        // One resource: 10 Wood, 0 more per level, recovered on removal.
        Assert.Equal("Wood 10 0 True", string.Join(";", piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} {r.m_amountPerLevel} {r.m_recover}")));
        Assert.Equal("piece_workbench", piece.m_craftingStation.gameObject.name);
        Container c = chest.GetComponent<Container>();
        // An 8 by 6 public container that is not removed when empty.
        Assert.Equal(("$piece_sonsuzsandik", 8, 6, Container.PrivacySetting.Public, false), (c.m_name, c.m_width, c.m_height, c.m_privacy, c.m_autoDestroyEmpty));
        // The default Scale of 1.25 is applied to all three axes.
        Assert.Equal(Vector3.one * 1.25f, chest.transform.localScale);

        // The vehicles are plain prefabs by default.
        foreach (string name in new[] { "piece_renvora_car", "piece_renvora_747" })
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            // The vehicle prefabs are registered in ZNetScene as the same objects but are not
            // buildable by default.
            Assert.Same(prefab, ZNetScene.instance.GetPrefab(name));
            Assert.DoesNotContain(prefab, Hammer);
        }

        // A second event registers nothing more.
        int pieces = Hammer.Count, prefabs = PrefabManager.Instance.Prefabs.Count;
        // Raising the event again leaves both counts unchanged.
        Host.VanillaPrefabsAvailable();
        Assert.Equal((pieces, prefabs), (Hammer.Count, PrefabManager.Instance.Prefabs.Count));
    }

    [Fact]
    public void WithoutWoodChestTheRecipeIsTenWoodAtTheWorkbench()
    {
        GameObject woodChest = ZNetScene.instance.GetPrefab("piece_chest_wood");
        // With the wood chest prefab gone, the recipe and station still come out as 10 Wood at the
        // workbench.
        ZNetScene.instance.m_prefabs.Remove(woodChest);
        // Out-of-range values: Scale 9 and MinRows 0.
        Plugin.Scale.Value = 9f;
        Plugin.MinRows.Value = 0;
        try
        {
            FireAgain();
            // Last is used because the entry from the first registration is still on the table.
            GameObject chest = Hammer.Last(p => p.name == Plugin.PieceName);
            Piece piece = chest.GetComponent<Piece>();
            Assert.Equal("Wood 10 0 True", string.Join(";", piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} {r.m_amountPerLevel} {r.m_recover}")));
            Assert.Equal("piece_workbench", piece.m_craftingStation.gameObject.name);
            // Scale is clamped to 3 and the height is at least one row.
            Assert.Equal(Vector3.one * 3f, chest.transform.localScale);
            Assert.Equal(1, chest.GetComponent<Container>().m_height);
        }
        finally
        {
            // The prefab and both settings are put back for later tests.
            ZNetScene.instance.m_prefabs.Add(woodChest);
            Plugin.Scale.Value = 1.25f;
            Plugin.MinRows.Value = 6;
        }
    }

    [Fact]
    public void BuildableVehiclesAreHammerPieces()
    {
        var errors = new List<string>();
        // Any error-level log entry is collected, and one is enough to fail the test.
        EventHandler<BepInEx.Logging.LogEventArgs> onLog = (s, e) => { if (e.Level == BepInEx.Logging.LogLevel.Error) errors.Add(e.ToString()); };
        Plugin.Log.LogEvent += onLog;
        Plugin.CarBuildable.Value = Plugin.PlaneBuildable.Value = true;
        try
        {
            FireAgain();
            Assert.Empty(errors);
            foreach (string name in new[] { "piece_renvora_car", "piece_renvora_747" })
            {
                Piece piece = Hammer.Last(p => p.name == name).GetComponent<Piece>();
                Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
                // Each buildable vehicle costs 10 recoverable Wood, sits in Misc and has an icon.
                Assert.Equal("Wood 10 True", string.Join(";", piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} {r.m_recover}")));
                Assert.True(piece.m_icon);
            }
        }
        finally
        {
            // The handler is removed and both flags set back to false so later tests see plain
            // prefabs.
            Plugin.Log.LogEvent -= onLog;
            Plugin.CarBuildable.Value = Plugin.PlaneBuildable.Value = false;
        }
    }
}
