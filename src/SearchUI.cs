/*
 * Builds and positions a search box inside InventoryGui's container panel and turns its text into
 * a normalized query. Ensure creates the UI on the first call, Place positions it beside the title
 * clear of other panel elements, and SetVisible shows or hides it. Typing updates the static Query
 * and sets QueryChanged, which this code never clears. Matches tests an item against Query.
 * OnContainerShown and OnGuiHidden reset the query when a different inventory is shown or the GUI
 * closes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SonsuzSandik
{
    internal static class SearchUI
    {
        /// <summary>
        /// All state is static, so a single box and query serve every container and persist between
        /// openings.
        /// </summary>
        private static GameObject s_root;
        private static TMP_InputField s_input;
        private static Inventory s_lastInventory;
        /// <summary>
        /// Holds the normalized searchable text per item name and prefab pair. Entries are never
        /// removed, so the localized part is fixed at its first lookup.
        /// </summary>
        private static readonly Dictionary<string, string> s_nameCache = new Dictionary<string, string>();

        public static string Query = "";
        public static bool QueryChanged;
        public static int MatchCount;
        public static bool HasQuery => Query.Length > 0;
        /// <summary>
        /// s_root is assigned in Ensure before s_input, so it is set whenever s_input is.
        /// </summary>
        public static bool IsFocused => s_input != null && s_input.isFocused && s_root.activeInHierarchy;

        /// <summary>
        /// Folds case and Turkish letters to plain ASCII, so 'İzmir ŞEKER' becomes 'izmir seker'.
        /// Every form of dotted and dotless i becomes i. Other characters only get invariant
        /// lowercasing, so é stays é. Trimming happens after folding, and null or empty input gives
        /// "".
        /// </summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char raw in s)
            {
                char c;
                switch (raw)
                {
                    case 'I': case 'İ': case 'ı': c = 'i'; break;
                    case 'Ş': case 'ş': c = 's'; break;
                    case 'Ğ': case 'ğ': c = 'g'; break;
                    case 'Ü': case 'ü': c = 'u'; break;
                    case 'Ö': case 'ö': c = 'o'; break;
                    case 'Ç': case 'ç': c = 'c'; break;
                    default: c = char.ToLowerInvariant(raw); break;
                }
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Normalizes the localized name, the prefab name and the raw token without $, joins them
        /// with newlines and does a substring test. The newlines stop a query from matching across
        /// two parts unless the query itself has one. An empty Query matches every item.
        /// </summary>
        public static bool Matches(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // The key includes the prefab because items can share a name token yet have different
            // prefabs.
            string key = item.m_shared.m_name + "|" + prefabName;
            if (!s_nameCache.TryGetValue(key, out string info))
            {
                // Before Localization exists, the raw token is used instead, and that result stays
                // cached without later refresh.
                string local = Localization.instance != null
                    ? Localization.instance.Localize(item.m_shared.m_name)
                    : item.m_shared.m_name;
                info = Normalize(local) + "\n" + Normalize(prefabName) + "\n"
                     + Normalize(item.m_shared.m_name.TrimStart('$'));
                s_nameCache[key] = info;
            }
            return info.Contains(Query);
        }

        /// <summary>
        /// Does nothing after the first call. The box takes the container title's font, is parented
        /// to the container panel and starts inactive until SetVisible(true).
        /// </summary>
        public static void Ensure(InventoryGui gui)
        {
            if (s_root != null)
            {
                return;
            }

            TMP_FontAsset font = gui.m_containerName.font;

            s_root = new GameObject("SonsuzSandik_Search", typeof(RectTransform));
            s_root.SetActive(false);
            s_root.transform.SetParent(gui.m_container, false);
            var rt = (RectTransform)s_root.transform;
            // Anchored at the panel centre with a left-middle pivot. Place relies on this when it
            // turns a panel-local left edge into anchoredPosition.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(Plugin.SearchWidth.Value, 30f);

            var bg = s_root.AddComponent<Image>();
            bg.color = new Color(0.06f, 0.05f, 0.04f, 0.9f);
            var outline = s_root.AddComponent<Outline>();
            outline.effectColor = new Color(0.85f, 0.65f, 0.25f, 0.8f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);

            GameObject viewportObj = new GameObject("TextArea", typeof(RectTransform));
            viewportObj.transform.SetParent(s_root.transform, false);
            var viewport = (RectTransform)viewportObj.transform;
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(8f, 2f);
            // The 28-unit right inset leaves room for the 26-unit-wide clear button.
            viewport.offsetMax = new Vector2(-28f, -2f);
            viewportObj.AddComponent<RectMask2D>();

            TextMeshProUGUI text = MakeText("Text", viewport, font);
            text.color = Color.white;
            TextMeshProUGUI placeholder = MakeText("Placeholder", viewport, font);
            placeholder.text = "Eşya ara...";
            placeholder.fontStyle = FontStyles.Italic;
            placeholder.color = new Color(1f, 1f, 1f, 0.45f);

            s_input = s_root.AddComponent<TMP_InputField>();
            s_input.textViewport = viewport;
            s_input.textComponent = text;
            s_input.placeholder = placeholder;
            if (font != null)
            {
                s_input.fontAsset = font;
            }
            s_input.pointSize = 18f;
            // Single line with a 40-character limit. Escape keeps the typed text instead of
            // restoring the old one. Navigation is disabled, so arrow keys don't move selection to
            // other UI elements.
            s_input.lineType = TMP_InputField.LineType.SingleLine;
            s_input.characterLimit = 40;
            s_input.restoreOriginalTextOnEscape = false;
            s_input.customCaretColor = true;
            s_input.caretColor = Color.white;
            s_input.selectionColor = new Color(0.85f, 0.65f, 0.25f, 0.5f);
            s_input.navigation = new Navigation { mode = Navigation.Mode.None };
            s_input.targetGraphic = bg;
            // Every edit is normalized and compared in OnValueChanged.
            s_input.onValueChanged.AddListener(OnValueChanged);

            GameObject clearObj = new GameObject("Clear", typeof(RectTransform));
            clearObj.transform.SetParent(s_root.transform, false);
            var clearRt = (RectTransform)clearObj.transform;
            clearRt.anchorMin = new Vector2(1f, 0f);
            clearRt.anchorMax = new Vector2(1f, 1f);
            clearRt.pivot = new Vector2(1f, 0.5f);
            clearRt.sizeDelta = new Vector2(26f, 0f);
            clearRt.anchoredPosition = Vector2.zero;
            var clearImg = clearObj.AddComponent<Image>();
            // The button's image is fully transparent and serves as its click area beneath the ×
            // label.
            clearImg.color = new Color(0f, 0f, 0f, 0f);
            Button button = clearObj.AddComponent<Button>();
            button.targetGraphic = clearImg;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => Clear());
            TextMeshProUGUI x = MakeText("X", clearRt, font);
            x.text = "×";
            x.alignment = TextAlignmentOptions.Center;
            x.color = new Color(1f, 0.8f, 0.5f, 0.9f);
            x.fontSize = 22f;
        }

        /// <summary>
        /// Creates a text child that stretches over its parent. raycastTarget is off so clicks pass
        /// to the input field or button behind it.
        /// </summary>
        private static TextMeshProUGUI MakeText(string name, RectTransform parent, TMP_FontAsset font)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                t.font = font;
            }
            t.fontSize = 18f;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            return t;
        }

        private static void OnValueChanged(string value)
        {
            string n = Normalize(value);
            // Only a change after normalization flags QueryChanged, so changing case or adding a
            // trailing space does not.
            if (n != Query)
            {
                Query = n;
                QueryChanged = true;
            }
        }

        public static void Clear()
        {
            // Setting the field text fires onValueChanged, which resets Query. The second check
            // covers a missing or already empty field.
            if (s_input != null && s_input.text.Length > 0)
            {
                s_input.text = "";
            }

            if (Query.Length > 0)
            {
                Query = "";
                QueryChanged = true;
            }
        }

        public static void SetVisible(bool visible)
        {
            if (s_root == null)
            {
                return;
            }

            // Ends editing before hiding so the field is not left active while invisible.
            if (!visible && s_input != null && s_input.isFocused)
            {
                s_input.DeactivateInputField();
            }
            if (s_root.activeSelf != visible)
            {
                s_root.SetActive(visible);
            }
        }

        // Başka bir envanter açılınca aramayı sıfırla.
        public static void OnContainerShown(Inventory inv)
        {
            // The comparison is by reference. OnGuiHidden forgets the last inventory, so reopening
            // the same chest after closing the GUI still starts with an empty search.
            if (!ReferenceEquals(inv, s_lastInventory))
            {
                s_lastInventory = inv;
                Clear();
            }
        }

        public static void OnGuiHidden()
        {
            s_lastInventory = null;
            Clear();
            SetVisible(false);
        }

        /// <summary>
        /// These buffers are reused across calls, and s_obstacles is cleared at the start of every
        /// Place.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];
        private static readonly List<Rect> s_obstacles = new List<Rect>();

        /// <summary>
        /// Takes world corners 0 (bottom-left) and 2 (top-right) into panel space and re-sorts
        /// them, so rotated or mirrored transforms still give a valid rect.
        /// </summary>
        private static Rect LocalRect(RectTransform panel, RectTransform rt)
        {
            rt.GetWorldCorners(s_corners);
            Vector2 min = panel.InverseTransformPoint(s_corners[0]);
            Vector2 max = panel.InverseTransformPoint(s_corners[2]);
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                                   Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        /// <summary>
        /// Walks the hierarchy depth-first, skipping the grid, the search box, the title and their
        /// children, as well as inactive objects. Anything with a button, text or image counts as
        /// an obstacle only if narrower than 60% of the panel and under 80 units tall, which leaves
        /// out large backgrounds.
        /// </summary>
        private static void CollectObstacles(Transform t, RectTransform panel, Transform skipGrid, Transform skipOurs, Transform skipTitle)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c == skipGrid || c == skipOurs || c == skipTitle || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (c is RectTransform rct
                    && (c.GetComponent<Button>() != null || c.GetComponent<TMP_Text>() != null || c.GetComponent<Image>() != null))
                {
                    Rect r = LocalRect(panel, rct);
                    if (r.width > 1f && r.height > 1f && r.width < panel.rect.width * 0.6f && r.height < 80f)
                    {
                        s_obstacles.Add(r);
                    }
                }

                CollectObstacles(c, panel, skipGrid, skipOurs, skipTitle);
            }
        }

        // Başlık hizasında, panel içindeki aktif öğelerle çakışmayan ilk yeri seçer.
        public static void Place(InventoryGui gui)
        {
            if (s_root == null)
            {
                return;
            }

            RectTransform panel = gui.m_container;
            var rt = (RectTransform)s_root.transform;
            RectTransform gridRect = (RectTransform)gui.m_containerGrid.transform;
            RectTransform titleRect = gui.m_containerName.rectTransform;

            Rect grid = LocalRect(panel, gridRect);
            Rect title = LocalRect(panel, titleRect);
            // The title may scale differently from the panel, so its preferred text width is
            // converted by the ratio of x scales. A title scale of 2 over a panel scale of 1
            // doubles it.
            float scale = panel.lossyScale.x > 0f
                ? titleRect.lossyScale.x / panel.lossyScale.x : 1f;
            float titleEnd = title.xMin + gui.m_containerName.preferredWidth * scale;

            float width = Mathf.Max(100f, Plugin.SearchWidth.Value);
            float y = title.center.y;
            float right = grid.xMax;
            // The default span ends at the grid's right edge and is SearchWidth wide (at least
            // 100), but starts no closer than 12 units after the title text. With titleEnd 100,
            // grid xMax 300 and width 230, left = max(112, 70) = 112.
            float left = Mathf.Max(titleEnd + 12f, right - width);

            s_obstacles.Clear();
            CollectObstacles(panel, panel, gui.m_containerGrid.transform, s_root.transform, titleRect);

            // An obstacle within 15 units of the title line that overlaps the span moves the right
            // edge 8 units left of it, and left is recomputed. Up to 8 passes repeat this, since
            // each move can bring another obstacle into range.
            for (int pass = 0; pass < 8; pass++)
            {
                bool hit = false;
                foreach (Rect o in s_obstacles)
                {
                    if (o.yMax > y - 15f && o.yMin < y + 15f && o.xMax > left && o.xMin < right)
                    {
                        right = o.xMin - 8f;
                        left = Mathf.Max(titleEnd + 12f, right - width);
                        hit = true;
                    }
                }
                if (!hit)
                {
                    break;
                }
            }

            // If under 110 units remain, including a negative span, the box moves 21 units above
            // the panel top, right-aligned to the grid at full width, without checking obstacles.
            if (right - left < 110f)
            {
                y = panel.rect.yMax + 15f + 6f;
                right = grid.xMax;
                left = right - width;
            }

            rt.sizeDelta = new Vector2(right - left, 30f);
            // The pivot is at the left edge, so subtracting the panel centre turns the panel-local
            // left point into an offset from the centre anchor. The user offsets are added last.
            rt.anchoredPosition = new Vector2(left, y) - panel.rect.center
                + new Vector2(Plugin.SearchOffsetX.Value, Plugin.SearchOffsetY.Value);
        }
    }
}
