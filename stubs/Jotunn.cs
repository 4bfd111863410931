// Stand-in for Jotunn, the modding library: localization, piece configs, cloned and empty prefabs,
// the pieces of the building tools, and icon rendering (a renderer is not rebuilt: icons are blank).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients;
        public VersionStrictness EnforceSameVersion;

        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
            EnforceModOnClients = level; EnforceSameVersion = strictness;
        }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
        public const string Furniture = "Furniture";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public Sprite Icon;

        /// <summary>Writes the config into the prefab's Piece, looking its items and station up by name.</summary>
        internal void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon) piece.m_icon = Icon;
            if (Enum.TryParse(Category, out Piece.PieceCategory category)) piece.m_category = category;
            piece.m_resources = Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover,
            }).ToArray();
            piece.m_craftingStation = string.IsNullOrEmpty(CraftingStation) ? null
                : Managers.PrefabManager.Instance.GetPrefab(CraftingStation)?.GetComponent<global::CraftingStation>();
        }
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;
    using Jotunn.Managers;

    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public PieceConfig Config;

        /// <summary>A copy of the named vanilla prefab under a new name.</summary>
        public CustomPiece(string name, string baseName, PieceConfig config)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, baseName), true, config) { }

        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
            Piece = prefab.GetComponent<Piece>();
            Config = config;
        }
    }

    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            foreach (var w in words) Localization.instance.AddWord(language, w.Key, w.Value);
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Mod prefabs are kept under this inactive object, so nothing on them wakes.</summary>
        GameObject m_container;
        public readonly List<GameObject> Prefabs = new List<GameObject>();

        Transform Container
        {
            get
            {
                if (!m_container) { m_container = new GameObject("Prefabs"); m_container.SetActive(false); }
                return m_container.transform;
            }
        }

        /// <summary>Jotunn's part once the game has loaded its prefabs.</summary>
        public static void InvokeVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) =>
            Prefabs.FirstOrDefault(p => p && p.name == name)
            ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null)
            ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) return null;
            GameObject copy = UnityEngine.Object.Instantiate(source, Container);
            copy.name = name;
            return copy;
        }

        /// <summary>A cube with a collider, and a ZNetView when asked for.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(Container, false);
            if (addZNetView) go.AddComponent<ZNetView>();
            return go;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab);
            if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly Dictionary<string, PieceTable> m_tables = new Dictionary<string, PieceTable>();

        public PieceTable GetPieceTable(string name)
        {
            if (!m_tables.TryGetValue(name, out PieceTable table)) m_tables[name] = table = new PieceTable { m_name = name };
            return table;
        }

        /// <summary>Applies the piece's config, puts it in its table and registers its prefab.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            piece.Config.Apply(piece.PiecePrefab);
            piece.Piece = piece.PiecePrefab.GetComponent<Piece>();
            PieceTable table = GetPieceTable(piece.Config.PieceTable);
            if (table.m_pieces.Contains(piece.PiecePrefab)) return false;
            table.m_pieces.Add(piece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => m_localization;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        // No renderer here: the icon is blank.
        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name + "_icon" };
    }
}
