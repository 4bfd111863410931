/*
 * Tests the inventory rules of the endless chest: its height grows so it always has room and
 * shrinks only while closed, while a vanilla chest keeps its usual limits. Chest places a
 * container at x = 1000 and returns its inventory. Item makes distinctly named items, Fill adds
 * them and expects every add to succeed, and RemoveTo removes from the end of the list. The height
 * follows max(MinRows, last used row + 1 + FreeRows), with both settings counted as at least 1.
 */
using System.Linq;
using SonsuzSandik;
using UnityEngine;
using Xunit;

public class StorageTests
{
    public StorageTests() => World.Reset();

    static Inventory Chest(string prefab = Plugin.PieceName, float z = 0f) =>
        World.Place(prefab, new Vector3(1000f, World.Ground, z)).GetComponent<Container>().GetInventory();

    static ItemDrop.ItemData Item(int i) =>
        new ItemDrop.ItemData { m_shared = { m_name = "$item_s" + i } };

    static void Fill(Inventory inv, int n)
    {
        for (int i = 0; i < n; i++) Assert.True(inv.AddItem(Item(i)));
    }

    /// <summary>
    /// Removes the last item until only n remain.
    /// </summary>
    static void RemoveTo(Inventory inv, int n)
    {
        while (inv.m_inventory.Count > n) inv.RemoveItem(inv.m_inventory.Last());
    }

    [Fact]
    public void EndlessChest_StoresEverything_GrowsAndShrinksWhenClosed()
    {
        Container c = World.Place(Plugin.PieceName, new Vector3(1000f, World.Ground, 0f)).GetComponent<Container>();
        Inventory inv = c.GetInventory();
        // A new endless chest starts at 8 by 6.
        Assert.Equal((8, 6), (inv.m_width, inv.m_height));
        c.Interact(World.NewPlayer(new Vector3(1000f, World.Ground, 2f)), false, false);
        Fill(inv, 100);
        Assert.Equal(100, inv.m_inventory.Count);
        Assert.Equal(15, inv.m_height); // last row 12 + 1 + 2 free
        InventoryGui.instance.Hide();
        RemoveTo(inv, 10);
        // Once closed, 10 items use rows 0 to 1 and need 1 + 1 + 2 = 4, so MinRows 6 decides.
        Assert.Equal(6, inv.m_height);
    }

    [Theory]
    [InlineData(6, 2, 6)]  // MinSatir wins
    [InlineData(3, 4, 7)]  // last row 2 + 1 + 4
    [InlineData(0, 0, 4)]  // both count as 1: max(1, 2 + 1 + 1)
    public void Height_IsMaxOfMinRowsAndLastRowPlusFreeRows(int min, int free, int expected)
    {
        int oldMin = Plugin.MinRows.Value, oldFree = Plugin.FreeRows.Value;
        try
        {
            Plugin.MinRows.Value = min;
            Plugin.FreeRows.Value = free;
            Inventory inv = Chest();
            Fill(inv, 17); // rows 0..2
            Assert.Equal(expected, inv.m_height);
        }
        finally
        {
            Plugin.MinRows.Value = oldMin;
            Plugin.FreeRows.Value = oldFree;
        }
    }

    [Fact]
    public void OpenChest_DoesNotShrink_OtherOpenChestDoesNotHoldItBack()
    {
        Container c = World.Place(Plugin.PieceName, new Vector3(1000f, World.Ground, 0f)).GetComponent<Container>();
        Container other = World.Place(Plugin.PieceName, new Vector3(1000f, World.Ground, 3f)).GetComponent<Container>();
        Inventory inv = c.GetInventory();
        Player p = World.NewPlayer(new Vector3(1000f, World.Ground, 2f));
        c.Interact(p, false, false);
        Fill(inv, 40);
        // 40 items fill rows 0 to 4, and 4 + 1 + 2 gives 7.
        Assert.Equal(7, inv.m_height);
        RemoveTo(inv, 5);
        // While c is open it keeps 7 rows, though 5 items would need only 6.
        Assert.Equal(7, inv.m_height);
        // Opening the other chest closes c, so the next removal shrinks it to max(6, 0 + 1 + 2) =
        // 6.
        other.Interact(p, false, false);
        RemoveTo(inv, 4);
        Assert.Equal(6, inv.m_height);
    }

    [Fact]
    public void SetHeight_ClosedGivesNeeded_OpenNeverBelowCurrent()
    {
        Container c = World.Place(Plugin.PieceName, new Vector3(1000f, World.Ground, 0f)).GetComponent<Container>();
        Inventory inv = c.GetInventory();
        // 60 items end in row 59 / 8 = 7, and 7 + 1 + 2 = 10.
        Fill(inv, 60); // last row 7: needs 10
        // On a closed endless chest SetHeight ignores its argument and gives the needed height,
        // both for 30 and for 2.
        inv.SetHeight(30);
        Assert.Equal(10, inv.m_height);
        inv.SetHeight(2);
        Assert.Equal(10, inv.m_height);

        c.Interact(World.NewPlayer(new Vector3(1000f, World.Ground, 2f)), false, false);
        RemoveTo(inv, 20); // needs 6, stays 10 while open
        inv.SetHeight(3);
        Assert.Equal(10, inv.m_height);
        InventoryGui.instance.Hide();
    }

    [Fact]
    public void FindEmptySlot_TopmostThenLeftmost_GapsFirst_ElseGrows()
    {
        Inventory inv = Chest();
        for (int i = 0; i < 48; i++)
            inv.m_inventory.Add(new ItemDrop.ItemData { m_gridPos = new Vector2i(i % 8, i / 8) });
        Assert.True(inv.HaveEmptySlot() && inv.CanAddItem(Item(0))); // never full
        Vector2i s = inv.FindEmptySlot();
        // The grid is full, so the first slot of a new row 6 is given, and the height grows to 5 +
        // 1 + 2 = 8.
        Assert.Equal((0, 6, 8), (s.x, s.y, inv.m_height)); // full: FreeRows new rows
        // Opens gaps at (5, 0) and (2, 1); the adds fill the topmost gap first, then the next one.
        inv.m_inventory.RemoveAll(i => i.m_gridPos.y == 0 && i.m_gridPos.x == 5
            || i.m_gridPos.y == 1 && i.m_gridPos.x == 2);
        ItemDrop.ItemData a = Item(1), b = Item(2);
        Assert.True(inv.AddItem(a) && inv.AddItem(b));
        Assert.Equal((5, 0, 2, 1), (a.m_gridPos.x, a.m_gridPos.y, b.m_gridPos.x, b.m_gridPos.y));
    }

    [Fact]
    public void VanillaChest_RefusesWhenFull_HeightLeftAlone()
    {
        Inventory inv = Chest("piece_chest_blackmetal");
        // n is every slot of the chest, so Fill leaves it exactly full.
        int h = inv.m_height, n = inv.m_width * h;
        Fill(inv, n);
        Assert.False(inv.AddItem(Item(n)));
        Assert.False(inv.CanAddItem(Item(n)) || inv.HaveEmptySlot());
        // A full vanilla chest reports (-1, -1) and keeps its height.
        Assert.Equal((-1, -1, h), (inv.FindEmptySlot().x, inv.FindEmptySlot().y, inv.m_height));
        RemoveTo(inv, 0);
        Assert.Equal(h, inv.m_height);
        // On a vanilla chest SetHeight takes the value given.
        inv.SetHeight(h + 5);
        Assert.Equal(h + 5, inv.m_height);
    }
}
