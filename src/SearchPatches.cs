using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SonsuzSandik;

/// <summary>
/// Sandık araması: eşleşmeyen hücreler gizlenir, eşleşenler ızgara sırasıyla baştaki hücrelere
/// dizilir. Arama kutusu odaktayken oyunun ve modların tuşları susturulur.
/// </summary>
[HarmonyPatch]
static class SearchPatches
{
    /// <summary>
    /// This stays true while cells are moved, so restoring and ResetView run once when the filter
    /// ends.
    /// </summary>
    static bool s_filtered;

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    [HarmonyPostfix]
    static void UpdateContainer_Postfix(InventoryGui __instance)
    {
        var c = __instance.m_currentContainer;
        // The search box is hidden whenever the open container is not this mod's inventory or is
        // not shown.
        if (c == null || !__instance.m_container.gameObject.activeSelf || !Endless.IsOurs(c.GetInventory())) { SearchUI.SetVisible(false); return; }
        SearchUI.Ensure(__instance);
        SearchUI.OnContainerShown(c.GetInventory());
        SearchUI.SetVisible(true);
        SearchUI.Place(__instance);
        // Eşleşme sayısı başlıkta da gösteriliyor.
        if (SearchUI.HasQuery)
            __instance.m_containerName.text += string.Format("  <size=75%><color=#ffd27a>({0} sonuç)</color></size>", SearchUI.MatchCount);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyPostfix]
    static void Hide_Postfix() => SearchUI.OnGuiHidden();

    // Hücrelerin özgün konumları.
    static readonly Dictionary<InventoryElement, Vector2> s_orig = new Dictionary<InventoryElement, Vector2>();
    // Eşleşmeyen hücreler görünmez bir noktaya taşınıyor.
    static readonly Vector2 Hidden = new Vector2(-100000f, 100000f);

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)] // diğer yamalardan sonra çalışsın
    static void UpdateGui_Postfix(InventoryGrid __instance)
    {
        var inst = InventoryGui.instance;
        if (inst == null || __instance != inst.m_containerGrid) return; // sadece sandık
        var els = __instance.m_elements;

        // Yok olmuş hücreleri temizle, yenilerin özgün konumunu kaydet.
        // Null keys are purged only once the cache holds more than 64 entries beyond the live
        // element count.
        if (s_orig.Count > els.Count + 64)
        {
            var stale = new List<InventoryElement>();
            foreach (var kv in s_orig) if (kv.Key == null) stale.Add(kv.Key);
            foreach (var e in stale) s_orig.Remove(e);
        }
        // Only unseen elements are recorded, so positions changed by the filter never overwrite
        // the originals.
        foreach (var e in els)
            if (e != null && !s_orig.ContainsKey(e))
                s_orig[e] = e.transform.GetComponent<RectTransform>().anchoredPosition;

        var inv = __instance.m_inventory;
        bool active = Endless.IsOurs(inv) && SearchUI.HasQuery;
        if (!active)
        {
            if (s_filtered)
            {
                // Filtre kalkınca özgün konumlara geri al.
                foreach (var e in els)
                    if (e != null && s_orig.TryGetValue(e, out var p)) e.transform.GetComponent<RectTransform>().anchoredPosition = p;
                s_filtered = false;
                __instance.ResetView();
            }
            // This is cleared here too, so an old query change cannot trigger a view reset later.
            SearchUI.QueryChanged = false;
            return;
        }
        s_filtered = true;

        int w = Mathf.Max(1, __instance.m_width);
        // Eşleşenler ızgara sırasına göre (önce satır, sonra sütun) dizilir.

        var copy = new List<ItemDrop.ItemData>(inv.m_inventory);
        copy.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));

        var moved = new HashSet<InventoryElement>();
        int n = 0;
        foreach (var it in copy)
        {
            if (!SearchUI.Matches(it)) continue;
            // Cell index assumes the elements are row-major with width w. With w=8, an item at
            // (3,2) uses element 19.
            int idx = it.m_gridPos.y * w + it.m_gridPos.x;
            if (idx < 0 || idx >= els.Count || n >= els.Count) continue;
            var el = els[idx];
            // The nth match moves to the recorded original spot of cell n, which packs matches
            // into the first cells. n only advances when a match was placed.
            if (el == null || !s_orig.TryGetValue(els[n], out var pos)) continue;
            el.transform.GetComponent<RectTransform>().anchoredPosition = pos; moved.Add(el);
            n++;
        }
        // Every element that was not placed, empty cells included, is parked at the hidden point.
        foreach (var e in els)
            if (e != null && !moved.Contains(e))
                e.transform.GetComponent<RectTransform>().anchoredPosition = Hidden;
        SearchUI.MatchCount = n;

        // This is ceiling division with at least one row: 17 matches at width 8 give 3 rows, and 0
        // matches give 1 row.
        int rows = Mathf.Max(1, (n + w - 1) / w);
        __instance.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * __instance.m_elementSpace);
        // Sorgu değiştiyse görünüm sıfırlanır.
        if (SearchUI.QueryChanged) { SearchUI.QueryChanged = false; __instance.ResetView(); }
    }

    // Arama kutusu odaktayken oyun sohbet odaklı sanar.
    [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
    [HarmonyPostfix]
    static void Chat_HasFocus(ref bool __result) { if (!__result && SearchUI.IsFocused) __result = true; }

    // Arama kutusu odaktayken oyunun düğmeleri ve tuşları bastırılır.
    // Harmony merges stacked [HarmonyPatch] attributes into one target, so each target has its own method.
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
    [HarmonyPostfix]
    static void ZInput_Button(ref bool __result) { if (__result && SearchUI.IsFocused) __result = false; }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown)), HarmonyPostfix] static void ZInput_ButtonDown(ref bool __result) => ZInput_Button(ref __result);
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp)), HarmonyPostfix] static void ZInput_ButtonUp(ref bool __result) => ZInput_Button(ref __result);
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKey))]
    [HarmonyPostfix]
    static void ZInput_Key(ref bool __result) { if (__result && SearchUI.IsFocused) __result = false; }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown)), HarmonyPostfix] static void ZInput_KeyDown(ref bool __result) => ZInput_Key(ref __result);
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyUp)), HarmonyPostfix] static void ZInput_KeyUp(ref bool __result) => ZInput_Key(ref __result);

    // Mod kısayolları BepInEx'ten okunuyor; onlar da bastırılır.
    [HarmonyPatch(typeof(KeyboardShortcut), nameof(KeyboardShortcut.IsUp))]
    [HarmonyPostfix]
    static void Shortcut(ref bool __result) { if (__result && SearchUI.IsFocused) __result = false; }
    [HarmonyPatch(typeof(KeyboardShortcut), nameof(KeyboardShortcut.IsDown)), HarmonyPostfix] static void ShortcutDown(ref bool __result) => Shortcut(ref __result);
    [HarmonyPatch(typeof(KeyboardShortcut), nameof(KeyboardShortcut.IsPressed)), HarmonyPostfix] static void ShortcutPressed(ref bool __result) => Shortcut(ref __result);
}
