using System.Linq;
using Jotunn.Managers;
using SonsuzSandik;
using UnityEngine;

/// <summary>
/// The host's part and no more: the game's world with the vanilla prefabs the mod reads, BepInEx
/// loading the plugin, and Jotunn telling it that the vanilla prefabs are there.
/// </summary>
public static class Host
{
    public static void CreateWorld()
    {
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Chat>();
        main.AddComponent<GameCamera>();
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();

        // The game's prefabs sit under an inactive root, so none of them wakes.
        Transform prefabs = new GameObject("_Prefabs").transform;
        prefabs.gameObject.SetActive(false);

        GameObject wood = Prefab("Wood", prefabs);
        ItemDrop.ItemData.SharedData shared = wood.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_wood";
        shared.m_maxStackSize = 50;
        ObjectDB.instance.m_items.Add(wood);

        GameObject workbench = Prefab("piece_workbench", prefabs);
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        workbench.AddComponent<Piece>().m_name = "$piece_workbench";

        GameObject woodChest = Prefab("piece_chest_wood", prefabs);
        Piece woodPiece = woodChest.AddComponent<Piece>();
        woodPiece.m_name = "$piece_chestwood";
        woodPiece.m_craftingStation = workbench.GetComponent<CraftingStation>();
        woodPiece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10, m_amountPerLevel = 0, m_recover = true },
            new Piece.Requirement { m_resItem = null, m_amount = 1 },
        };
        woodChest.AddComponent<Container>();

        GameObject blackChest = Prefab("piece_chest_blackmetal", prefabs);
        blackChest.AddComponent<Container>().m_name = "$piece_chestblackmetal";
        blackChest.AddComponent<Piece>().m_name = "$piece_chestblackmetal";
        blackChest.AddComponent<BoxCollider>();
        blackChest.AddComponent<WearNTear>();

        ObjectDB.instance.m_StatusEffects.Add(new StatusEffect { name = "SlowFall", m_maxFallSpeed = 5f });
    }

    static GameObject Prefab(string name, Transform root)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(root, false);
        go.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    /// <summary>BepInEx adds the plugin to its manager object, so its Awake runs.</summary>
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>Jotunn's event once the game's prefabs are loaded.</summary>
    public static void VanillaPrefabsAvailable() => PrefabManager.InvokeVanillaPrefabsAvailable();

    public static Plugin Start()
    {
        CreateWorld();
        Plugin plugin = LoadPlugin();
        VanillaPrefabsAvailable();
        return plugin;
    }
}
