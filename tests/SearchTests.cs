/*
 * Tests the search box that the plugin adds to the container panel of the endless chest, using the
 * live InventoryGui singleton. Each test places a chest, opens it as the player made in the
 * constructor, and steps one frame so the panel updates. It then reads state back through static
 * helpers that find the box by its child name and strip tags from the title. Every test ends in
 * Done, which empties and unfocuses the box, hides the panel and steps a frame, so the next test
 * starts with a closed panel and an empty query. Other tests call Normalize and Matches directly,
 * check where the box sits on the title row, and check that a focused box holds back game input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using SonsuzSandik;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SearchTests
{
    /// <summary>
    /// All chests and the player in this class share this x and differ only in z, and each test
    /// uses its own z.
    /// </summary>
    const float X = 2000f;
    Player m_player;

    public SearchTests()
    {
        // xUnit builds a new instance for every test, so the world is reset before each one and a
        // fresh player stands on the ground at z 0.
        World.Reset();
        m_player = World.NewPlayer(new Vector3(X, World.Ground, 0f));
    }

    static InventoryGui Gui => InventoryGui.instance;
    /// <summary>
    /// Null when no child of that name exists, which is why Done tests it with Unity's bool
    /// conversion before touching the box.
    /// </summary>
    static Transform BoxT => Gui.m_container.Find("SonsuzSandik_Search");
    static TMP_InputField Box => BoxT.GetComponent<TMP_InputField>();
    /// <summary>
    /// Removes everything between angle brackets, so assertions compare only the visible title
    /// text.
    /// </summary>
    static string Title => Regex.Replace(Gui.m_containerName.text, "<[^>]*>", "");
    /// <summary>
    /// Anchored positions of every grid element in element order, used to compare the layout before
    /// and after filtering.
    /// </summary>
    static List<Vector2> Cells() => Gui.m_containerGrid.m_elements.Select(e => ((RectTransform)e.transform).anchoredPosition).ToList();

    /// <summary>
    /// Registers an English word for the token and returns an item whose shared name is "$" plus
    /// the token, so it localizes to text; each test passes its own prefix so tokens never clash.
    /// </summary>
    static ItemDrop.ItemData Item(string token, string text)
    {
        Localization.instance.AddWord("English", token, text);
        return new ItemDrop.ItemData { m_shared = { m_name = "$" + token } };
    }

    // Places a chest holding the items and opens it as the player; one frame runs.
    Container Open(string prefab, float z, params ItemDrop.ItemData[] items)
    {
        var c = World.Place(prefab, new Vector3(X, World.Ground, z)).GetComponent<Container>();
        foreach (var it in items) c.GetInventory().AddItem(it);
        c.Interact(m_player, false, false);
        EngineLoop.Step();
        return c;
    }

    /// <summary>
    /// Puts five items into slots 0 to 4 in this order; the ones at indices 0, 2 and 4 localize to
    /// names containing "Iron".
    /// </summary>
    Container OpenIron(float z, string p) => Open("piece_sonsuzsandik", z,
        Item(p + "iron", "Iron"), Item(p + "stone", "Stone"), Item(p + "nails", "Iron Nails"), Item(p + "copper", "Copper"), Item(p + "ore", "Iron Ore"));

    static void Done()
    {
        // The text is cleared before hiding so the query does not carry over into the next test.
        if (BoxT) { Box.text = ""; Box.DeactivateInputField(); }
        Gui.Hide();
        EngineLoop.Step();
    }

    // Box bounds in panel space.
    static Rect BoxRect()
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] and c[2]
        // are the minimum and maximum corners, mapped into the container's local space.
        var c = new Vector3[4];
        ((RectTransform)BoxT).GetWorldCorners(c);
        Vector2 a = Gui.m_container.InverseTransformPoint(c[0]), b = Gui.m_container.InverseTransformPoint(c[2]);
        return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
    }

    static void At(float xMin, float yMin, float width)
    {
        Rect r = BoxRect();
        // Positions are compared to two decimals, and the box height is always 30.
        Assert.Equal(xMin, r.xMin, 2); Assert.Equal(yMin, r.yMin, 2);
        Assert.Equal(width, r.width, 2); Assert.Equal(30f, r.height, 2);
    }

    [Fact]
    public void TypingPacksMatchesCountsThemAndClearRestores()
    {
        OpenIron(0f, "srch_job_");
        try
        {
            Assert.True(BoxT.gameObject.activeInHierarchy);
            var orig = Cells();
            Box.text = "iron";
            // The filter is applied during the frame, not when the text is set, so a step is
            // needed before reading the cells.
            EngineLoop.Step();
            var now = Cells();
            // Iron (0), Iron Nails (2), Iron Ore (4) take the first three cells.
            Assert.Equal(orig[0], now[0]); Assert.Equal(orig[1], now[2]); Assert.Equal(orig[2], now[4]);
            // Hidden cells are moved far off-screen (x beyond 10000) rather than removed, so the
            // odd cells and every cell past index 4 keep their place in the list.
            for (int i = 0; i < now.Count; i++)
                if (i % 2 == 1 || i > 4) Assert.True(Mathf.Abs(now[i].x) > 10000f, $"cell {i} visible");
            // The title gets the match count in parentheses while a query is active.
            Assert.EndsWith("(3 sonuç)", Title);
            // The box's child named Clear empties the text, and after a frame the original cell
            // positions and the plain title return.
            BoxT.Find("Clear").GetComponent<Button>().onClick.Invoke();
            EngineLoop.Step();
            Assert.Equal("", Box.text);
            Assert.Equal(orig, Cells());
            Assert.Equal("Endless Chest", Title);
        }
        finally { Done(); }
    }

    [Fact]
    public void NormalizeFoldsCaseTurkishLettersAndTrims()
    {
        // Trims, lowercases and folds Turkish letters: dotted İ and dotless ı both become i, and ç
        // ş ğ ü ö become c s g u o, so " DEMİR " gives "demir".
        Assert.Equal("demir", SearchUI.Normalize(" DEMİR "));
        Assert.Equal("demir", SearchUI.Normalize("Demir"));
        Assert.Equal("csguoiii csguoi", SearchUI.Normalize("ÇŞĞÜÖIİı çşğüöi"));
        // A null input gives an empty string.
        Assert.Equal("", SearchUI.Normalize(null));
    }

    [Fact]
    public void MatchesLocalizedNamePrefabNameAndTokenNeverNull()
    {
        var prefab = new GameObject("SrchOrePrefab");
        var it = Item("srch_m_ore", "Demir Cevheri");
        it.m_dropPrefab = prefab;
        try
        {
            // The queries hit the localized name "Demir Cevheri", a prefix of the drop prefab's
            // name lowercased ("srchorepre"), and a prefix of the raw token ("srch_m_o").
            foreach (string q in new[] { "DEMİR", "demir", " Demir ", "cevher", "srchorepre", "srch_m_o" })
            {
                // Query is static and is set to the normalized form, as the box would set it; the
                // finally block resets it for other tests.
                SearchUI.Query = SearchUI.Normalize(q);
                Assert.True(SearchUI.Matches(it), q);
            }
            SearchUI.Query = "bakir";
            Assert.False(SearchUI.Matches(it));
            // A null item is a non-match rather than an error.
            Assert.False(SearchUI.Matches(null));
        }
        finally { SearchUI.Query = ""; Object.Destroy(prefab); }
    }

    [Fact]
    public void HiddenOnVanillaChestAndFocusReleased()
    {
        OpenIron(4f, "srch_van_");
        try
        {
            // The box is given text and focus before another chest opens.
            Box.text = "iron";
            Box.ActivateInputField();
            // Opening a blackmetal chest hides the box, drops its focus and removes the count from
            // the title.
            Open("piece_chest_blackmetal", 6f);
            Assert.False(BoxT.gameObject.activeSelf);
            Assert.False(Box.isFocused);
            Assert.DoesNotContain("sonuç", Title);
        }
        finally { Done(); }
    }

    [Fact]
    public void ClearButtonOtherChestAndClosingClearSameChestKeeps()
    {
        Container a = OpenIron(8f, "srch_clr_");
        // Chest b is placed with one matching item but not opened yet.
        Container b = World.Place("piece_sonsuzsandik", new Vector3(X, World.Ground, 10f)).GetComponent<Container>();
        b.GetInventory().AddItem(Item("srch_clr_b", "Iron Bar"));
        try
        {
            var orig = Cells();
            // Types the query and checks that the layout really changed, so each later restore is
            // meaningful.
            void Type() { Box.text = "iron"; EngineLoop.Step(); Assert.NotEqual(orig, Cells()); }
            Type();
            // Interacting again with the chest that is already open keeps the query.
            a.Interact(m_player, false, false);
            EngineLoop.Step();
            Assert.Equal("iron", Box.text);

            BoxT.Find("Clear").GetComponent<Button>().onClick.Invoke();
            EngineLoop.Step();
            Assert.Equal("", Box.text);
            Assert.Equal(orig, Cells());

            Type();
            // Switching to another endless chest clears the query, but only after a second frame.
            b.Interact(m_player, false, false);
            EngineLoop.Step(); // the old query still filters this first frame
            EngineLoop.Step();
            Assert.Equal("", Box.text);
            Assert.Equal(orig, Cells());

            Type();
            // Hide clears the text at once, with no frame step, and reopening a shows the
            // unfiltered layout.
            Gui.Hide();
            Assert.Equal("", Box.text);
            a.Interact(m_player, false, false);
            EngineLoop.Step();
            Assert.Equal(orig, Cells());
        }
        finally { Done(); }
    }

    // A control on the title row at panel x [x0, x0+w], y [278, 308].
    static GameObject Control<T>(float x0, float w) where T : Component
    {
        // The centre sits at x0 + w/2 and y 293 with height 30, so Control<Button>(240, 40) spans
        // x 240 to 280.
        var rt = (RectTransform)new GameObject("Extra", typeof(RectTransform)).transform;
        rt.SetParent(Gui.m_container, false);
        rt.sizeDelta = new Vector2(w, 30f);
        rt.anchoredPosition = new Vector2(x0 + w / 2f, 293f);
        rt.gameObject.AddComponent<T>();
        return rt.gameObject;
    }

    [Fact]
    public void PlacedRightOfTitleLeftOfControlsOrAboveAndByConfig()
    {
        OpenIron(12f, "srch_pl_");
        var extra = new List<GameObject>();
        try
        {
            // Panel 600x640 centred; grid right edge at 280, title line centred at 293.
            At(50f, 278f, 230f);
            extra.Add(Control<Image>(-290f, 580f)); // a frame as wide as the panel is no obstacle
            // A button on x 240 to 280 pushes the box left so it ends at 232, 8 short of the
            // button, giving x 2.
            extra.Add(Control<Button>(240f, 40f));
            EngineLoop.Step();
            At(2f, 278f, 230f);
            // Text over x -70 to 230 leaves no room on the row, so the box moves above the panel.
            extra.Add(Control<TextMeshProUGUI>(-70f, 300f));
            EngineLoop.Step();
            At(50f, 326f, 230f); // above the panel's top edge (320)
            foreach (var go in extra) Object.Destroy(go);
            // The right edge becomes 280 + 5 = 285, and with width 300 the left edge is -15; y
            // moves from 278 to 278 - 7 = 271.
            Plugin.SearchWidth.Value = 300f; Plugin.SearchOffsetX.Value = 5f; Plugin.SearchOffsetY.Value = -7f;
            EngineLoop.Step();
            At(-15f, 271f, 300f);
        }
        finally
        {
            foreach (var go in extra) Object.Destroy(go);
            // Config entries are static and outlive the test, so the defaults of 230, 0 and 0 are
            // written back.
            Plugin.SearchWidth.Value = 230f; Plugin.SearchOffsetX.Value = 0f; Plugin.SearchOffsetY.Value = 0f;
            Done();
        }
    }

    [Fact]
    public void FocusHoldsBackKeysButtonsShortcutsAndGameInput()
    {
        OpenIron(14f, "srch_key_");
        var sc = new KeyboardShortcut(KeyCode.W);
        // After W is pressed, each of these reads true: the raw key, the Forward button and the
        // shortcut, including their down edges.
        bool Held() => ZInput.GetKey(KeyCode.W) && ZInput.GetKeyDown(KeyCode.W) && ZInput.GetButton("Forward")
            && ZInput.GetButtonDown("Forward") && sc.IsDown() && sc.IsPressed();
        bool Up() => ZInput.GetKeyUp(KeyCode.W) && ZInput.GetButtonUp("Forward") && sc.IsUp();
        try
        {
            // The finally block releases every key so a held W does not leak into later tests.
            Input.Press(KeyCode.W);
            Assert.True(Held());
            Assert.True(m_player.TakeInput());
            // Focusing the box makes every read false and reports chat focus, so the player takes
            // no input.
            Box.ActivateInputField();
            Assert.False(ZInput.GetKey(KeyCode.W) || ZInput.GetKeyDown(KeyCode.W) || ZInput.GetButton("Forward")
                || ZInput.GetButtonDown("Forward") || sc.IsDown() || sc.IsPressed());
            Assert.True(Chat.instance.HasFocus());
            Assert.False(m_player.TakeInput());
            // Unfocusing gives input back in the same frame, down edges included.
            Box.DeactivateInputField();
            Assert.True(Held());
            Assert.False(Chat.instance.HasFocus());

            // The release happens in a later frame, so Up tests the release edge on its own.
            EngineLoop.Step();
            Input.Release(KeyCode.W);
            Assert.True(Up());
            Box.ActivateInputField();
            // The release edge is masked as well while the box has focus.
            Assert.False(ZInput.GetKeyUp(KeyCode.W) || ZInput.GetButtonUp("Forward") || sc.IsUp());
            Box.DeactivateInputField();
            Assert.True(Up());
        }
        finally { Input.ReleaseAll(); Done(); }
    }
}
