/*
 * Keeps the endless chest's inventory grid sized to its contents by patching the game's Inventory
 * with Harmony. Every patch first checks IsOurs, which matches inventories by the name token that
 * Plugin gives the chest's Container, so other inventories keep their normal behaviour.
 * DesiredHeight computes the row count, and both Resize and the SetHeight prefix apply it, growing
 * at once but shrinking only while the chest is not the container open in InventoryGui. When the
 * grid is full, FindEmptySlot adds rows itself, and two postfixes report room.
 */
using HarmonyLib;
using UnityEngine;

namespace SonsuzSandik
{
    internal static class Endless
    {
        public static bool IsOurs(Inventory inv)
        {
            // Identity is by name only: any Inventory whose m_name equals the token is treated as
            // an endless chest.
            return inv != null && inv.m_name == Plugin.InventoryToken;
        }

        public static int DesiredHeight(Inventory inv)
        {
            // Starting at -1 makes an empty inventory give lastRow + 1 = 0, so the result falls
            // back to max(minRows, freeRows).
            int lastRow = -1;
            foreach (ItemDrop.ItemData item in inv.m_inventory)
            {
                if (item.m_gridPos.y > lastRow)
                {
                    lastRow = item.m_gridPos.y;
                }
            }

            // Config values below 1 are raised to 1. With defaults 6 and 2, items reaching row 7
            // give max(6, 7 + 1 + 2) = 10 rows.
            int minRows = Mathf.Max(1, Plugin.MinRows.Value);
            int freeRows = Mathf.Max(1, Plugin.FreeRows.Value);
            return Mathf.Max(minRows, lastRow + 1 + freeRows);
        }

        public static bool IsOpenInGui(Inventory inv)
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && gui.m_currentContainer != null
                && gui.m_currentContainer.GetInventory() == inv;
        }

        // Açıkken sandık sadece büyür; kapalıyken gereken boyuta küçülür.
        public static void Resize(Inventory inv)
        {
            // Growth applies at once. Shrinking waits while the chest is open, so a later call
            // after it closes trims it. An equal height leaves m_height untouched.
            int desired = DesiredHeight(inv);
            if (desired > inv.m_height)
            {
                inv.m_height = desired;
            }
            else if (desired < inv.m_height && !IsOpenInGui(inv))
            {
                inv.m_height = desired;
            }
        }
    }

    [HarmonyPatch]
    internal static class InventoryPatches
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
        [HarmonyPrefix]
        private static void Changed_Prefix(Inventory __instance)
        {
            if (Endless.IsOurs(__instance))
            {
                Endless.Resize(__instance);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.SetHeight))]
        [HarmonyPrefix]
        private static void SetHeight_Prefix(Inventory __instance, ref int height)
        {
            if (!Endless.IsOurs(__instance))
            {
                return;
            }

            int desired = Endless.DesiredHeight(__instance);
            // The requested height is always replaced. For example, with desired 6 and current 10,
            // an open chest keeps 10 and a closed one gets 6.
            height = Endless.IsOpenInGui(__instance) ? Mathf.Max(desired, __instance.m_height) : desired;
        }

        // Boş slot bulunamazsa ızgarayı büyütüp yeni satırın başını döndürür.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
        [HarmonyPrefix]
        private static bool FindEmptySlot_Prefix(Inventory __instance, ref Vector2i __result)
        {
            if (!Endless.IsOurs(__instance))
            {
                // Returning true lets the original method run for other inventories, and returning
                // false skips it.
                return true;
            }

            // Marks occupied cells in a row-major array of the current grid. Items positioned
            // outside the grid are ignored.
            int w = __instance.m_width;
            int h = __instance.m_height;
            bool[] used = new bool[w * h];
            foreach (ItemDrop.ItemData item in __instance.m_inventory)
            {
                Vector2i p = item.m_gridPos;
                if (p.x >= 0 && p.x < w && p.y >= 0 && p.y < h)
                {
                    used[p.y * w + p.x] = true;
                }
            }

            // The first free index wins. With width 8, index 13 gives (13 % 8, 13 / 8) = (5, 1).
            for (int i = 0; i < used.Length; i++)
            {
                if (!used[i])
                {
                    __result = new Vector2i(i % w, i / w);
                    return false;
                }
            }

            // When no cell is free, the grid grows by the free-row count and the first cell of the
            // first new row is returned. For example, h = 6 with 2 free rows gives height 8 and
            // slot (0, 6).
            __instance.m_height = h + Mathf.Max(1, Plugin.FreeRows.Value);
            __result = new Vector2i(0, h);
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
        [HarmonyPostfix]
        private static void CanAddItem_Postfix(Inventory __instance, ref bool __result)
        {
            // Only a false result is changed, and only for the chest, so it never reports being
            // unable to add an item.
            if (!__result && Endless.IsOurs(__instance))
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        [HarmonyPostfix]
        private static void HaveEmptySlot_Postfix(Inventory __instance, ref bool __result)
        {
            // Likewise, the chest always reports an empty slot.
            if (!__result && Endless.IsOurs(__instance))
            {
                __result = true;
            }
        }
    }
}
