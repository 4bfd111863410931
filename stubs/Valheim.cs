// Stand-in for the game's own classes (Valheim). Each does the game's part where a job of the mod
// passes through it: containers and inventories, the container panel, the player with its controls,
// attachments and messages, networked objects (every peer is this one process), a flat world with a
// ground and a water level. Members marked "game:" are what the game runs by itself each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public static class StringExtensionMethods
{
    // A string hash that is the same on every run and every peer (32-bit FNV-1a).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public interface IDestructible { void Damage(HitData hit); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt, m_chop, m_pickaxe;
        public float GetTotalDamage() => m_blunt + m_chop + m_pickaxe;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public int m_toolTier;
}

/// <summary>A building piece: it takes damage and is gone at zero health.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 400f;

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

/// <summary>A destructible world object (a tree, a rock): it takes damage and is gone at zero health.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

// ------------------------------------------------------------------ items and inventories

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name; m_width = w; m_height = h;
    }

    /// <summary>Tops up a stack of the same item with room, else takes the empty slot, else refuses.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name
            && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null)
        {
            stack.m_stack += item.m_stack;
            Changed();
            return true;
        }
        if (!CanAddItem(item, item.m_stack)) return false;
        Vector2i slot = FindEmptySlot();
        if (slot.x < 0 || slot.y < 0 || slot.x >= m_width || slot.y >= m_height) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>The first empty slot, row by row, or (-1, -1) when there is none.</summary>
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    int FreeSlots => m_width * m_height - m_inventory.Count(i => i.m_gridPos.x < m_width && i.m_gridPos.y < m_height);

    public bool HaveEmptySlot() => FreeSlots > 0;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room + FreeSlots * item.m_shared.m_maxStackSize >= stack;
    }

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    // The game recounts the weight here and tells the inventory's listeners; none of them is here.
    public void Changed() { }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public Sprite m_icon;
}

/// <summary>The pieces a building tool offers.</summary>
public class PieceTable
{
    public string m_name;
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_autoDestroyEmpty;
    Inventory m_inventory;

    void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    /// <summary>A player's use opens the container in the inventory panel.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// ------------------------------------------------------------------ the inventory panel

/// <summary>One cell of an inventory grid.</summary>
public class InventoryElement : MonoBehaviour { }

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public int m_width, m_height;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    /// <summary>One cell per slot, row by row; the cells are made again when the grid's size changes.</summary>
    public void UpdateGui(Player player)
    {
        int w = m_inventory.m_width, h = m_inventory.m_height;
        if (w != m_width || h != m_height)
        {
            foreach (InventoryElement e in m_elements) Destroy(e.gameObject);
            m_elements.Clear();
            m_width = w; m_height = h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = new GameObject("Element", typeof(RectTransform));
                    go.transform.SetParent(m_gridRoot, false);
                    var rt = (RectTransform)go.transform;
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                    rt.sizeDelta = new Vector2(64f, 64f);
                    rt.anchoredPosition = new Vector2((x + 0.5f) * m_elementSpace, -(y + 0.5f) * m_elementSpace);
                    m_elements.Add(go.AddComponent<InventoryElement>());
                }
        }
        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h * m_elementSpace);
    }

    /// <summary>Scrolls back to the top of the grid.</summary>
    public void ResetView() => m_gridRoot.anchoredPosition = Vector2.zero;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public RectTransform m_container;
    public TextMeshProUGUI m_containerName;
    public InventoryGrid m_containerGrid;

    // The panel: a title on its top line and the grid under it, hidden until a container is open.
    void Awake()
    {
        instance = this;
        m_container = Rect("Container", transform, new Vector2(0.5f, 0.5f), new Vector2(600f, 640f), Vector2.zero);
        m_container.gameObject.AddComponent<UnityEngine.UI.Image>();
        m_container.gameObject.SetActive(false);
        RectTransform title = Rect("Name", m_container, new Vector2(0f, 1f), new Vector2(300f, 30f), new Vector2(20f, -12f));
        m_containerName = title.gameObject.AddComponent<TextMeshProUGUI>();
        m_containerName.fontSize = 24f;
        RectTransform grid = Rect("ContainerGrid", m_container, new Vector2(0f, 1f), new Vector2(560f, 560f), new Vector2(20f, -56f));
        m_containerGrid = grid.gameObject.AddComponent<InventoryGrid>();
        m_containerGrid.m_gridRoot = Rect("Root", grid, new Vector2(0f, 1f), new Vector2(560f, 0f), Vector2.zero);
    }

    static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 size, Vector2 pos)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    public void Show(Container container) => m_currentContainer = container;

    public void Hide()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    // game: while a container is open, the panel is updated every frame.
    void Update()
    {
        if (m_currentContainer) UpdateContainer(Player.m_localPlayer);
        else if (m_container.gameObject.activeSelf) Hide();
    }

    public void UpdateContainer(Player player)
    {
        m_container.gameObject.SetActive(true);
        Inventory inv = m_currentContainer.GetInventory();
        m_containerName.text = Localization.instance.Localize(inv.m_name);
        m_containerGrid.m_inventory = inv;
        m_containerGrid.UpdateGui(player);
    }
}

// ------------------------------------------------------------------ characters

public class StatusEffect : UnityEngine.Object
{
    /// <summary>The fastest fall the effect allows; 0 leaves the fall alone.</summary>
    public float m_maxFallSpeed;
    public int NameHash() => name.GetStableHashCode();
}

public class SEMan
{
    readonly List<StatusEffect> m_effects = new List<StatusEffect>();

    public bool HaveStatusEffect(int nameHash) => m_effects.Any(e => e.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (se && !HaveStatusEffect(nameHash)) m_effects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_effects.RemoveAll(e => e.NameHash() == nameHash) > 0;

    internal float MaxFallSpeed => m_effects.Where(e => e.m_maxFallSpeed > 0f).Select(e => e.m_maxFallSpeed).DefaultIfEmpty(0f).Min();
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public bool IsDead() => m_health <= 0f;
    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();
}

public class Humanoid : Character { }

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>Every message shown to the player, as written to the console.</summary>
    public static readonly List<string> s_shown = new List<string>();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    static long s_nextID = 1;

    public Vector3 m_lookDir = Vector3.forward;
    public Transform m_eye;
    public GameObject m_visual;
    public float m_maxAirAltitude;
    long m_playerID;
    Rigidbody m_body;
    readonly SEMan m_seman = new SEMan();
    IDoodadController m_doodadController;
    bool m_attached;
    Transform m_attachPoint, m_attachPointCamera;
    Vector3 m_detachOffset;

    // The body the game gives a player: a capsule on the character layer, the eyes and a model.
    void Awake()
    {
        m_playerID = s_nextID++;
        s_players.Add(this);
        gameObject.layer = LayerMask.NameToLayer("character");
        m_body = gameObject.AddComponent<Rigidbody>();
        m_body.mass = 70f;
        CapsuleCollider capsule = gameObject.AddComponent<CapsuleCollider>();
        capsule.radius = 0.3f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        m_eye = new GameObject("EyePos").transform;
        m_eye.SetParent(transform, false);
        m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        m_visual = new GameObject("Visual");
        m_visual.transform.SetParent(transform, false);
        m_visual.AddComponent<MeshRenderer>();
    }

    void OnDestroy() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public SEMan GetSEMan() => m_seman;
    public bool IsOnGround() => m_body.m_onGround;
    public bool InWater() => ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel;
    // No building tool is out here, so the player is never placing a piece.
    public bool InPlaceMode() => false;
    public bool TakeInput() => !Chat.instance || !Chat.instance.HasFocus();

    public void Message(MessageHud.MessageType type, string msg)
    {
        string text = Localization.instance.Localize(msg);
        MessageHud.s_shown.Add(text);
        Console.WriteLine($"[{type}] {text}");
    }

    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public IDoodadController GetDoodadController() => m_doodadController;

    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        if (m_doodadController.IsValid()) m_doodadController.OnUseStop(this);
        m_doodadController = null;
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool dolly, bool hideWeapons, bool isBed,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachPointCamera = cameraPos;
        m_body.isKinematic = true;
        FollowAttach();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = m_attachPointCamera = null;
        m_body.isKinematic = false;
        m_body.linearVelocity = Vector3.zero;
    }

    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    internal Transform GetAttachCamera() => m_attachPointCamera;

    void FollowAttach()
    {
        if (!m_attached) return;
        if (!m_attachPoint) { AttachStop(); return; }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    // game: an attached player rides along; a falling one is slowed by a status effect.
    void FixedUpdate()
    {
        FollowAttach();
        float max = m_seman.MaxFallSpeed;
        if (max > 0f && m_body.linearVelocity.y < -max)
            m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, -max, m_body.linearVelocity.z);
    }

    void LateUpdate() => FollowAttach();

    // game: the local player's held keys are its controls. Jump ends the control of a doodad, or
    // else the attachment; the rest goes to the controlled doodad.
    void Update()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        if (ZInput.GetButtonDown("Jump"))
        {
            if (m_doodadController != null) StopDoodadControl();
            else AttachStop();
            return;
        }
        if (m_doodadController == null || !m_doodadController.IsValid()) return;
        var move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
        m_doodadController.ApplyControlls(move, m_lookDir, ZInput.GetButton("Run"), false, ZInput.GetButton("Block"));
    }

    static float Axis(string plus, string minus) => (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f);
}

// ------------------------------------------------------------------ input, chat, text

public static class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Run", KeyCode.LeftShift }, { "Block", KeyCode.Mouse1 }, { "Jump", KeyCode.Space }, { "Use", KeyCode.E },
    };

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k);
    public static bool GetButtonUp(string name) => s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyUp(k);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>True while the player is typing a chat line.</summary>
    public bool m_typing;

    void Awake() => instance = this;
    public bool HasFocus() => m_typing;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();
    string m_language = "English";

    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string language, string key, string value)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new Dictionary<string, string>();
        words[key] = value;
    }

    /// <summary>Each $token with a word in the selected language is replaced by it; others stay.</summary>
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", m =>
        m_words.TryGetValue(m_language, out var words) && words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

// ------------------------------------------------------------------ network objects

public class ZDO
{
    /// <summary>The peer that simulates the object.</summary>
    public long m_owner;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(int key, long value) => m_values[key] = value;
    public void Set(int key, float value) => m_values[key] = value;
    public void Set(int key, bool value) => m_values[key] = value;
    public long GetLong(int key, long defaultValue = 0L) => m_values.TryGetValue(key, out object v) ? (long)v : defaultValue;
    public float GetFloat(int key, float defaultValue = 0f) => m_values.TryGetValue(key, out object v) ? (float)v : defaultValue;
    public bool GetBool(int key, bool defaultValue = false) => m_values.TryGetValue(key, out object v) ? (bool)v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>The peer this process is acting as; an RPC to another peer runs as that peer.</summary>
    public static long s_peer = 1L;

    public bool m_persistent;
    ZDO m_zdo;
    readonly Dictionary<string, Action<long, object[]>> m_rpcs = new Dictionary<string, Action<long, object[]>>();

    // A placed object gets its ZDO; a prefab never wakes, so it has none.
    void Awake() => m_zdo = new ZDO { m_owner = s_peer };
    void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == s_peer;
    public void ClaimOwnership() => m_zdo.m_owner = s_peer;

    public void Register(string name, Action<long> f) => m_rpcs[name] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_rpcs[name] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>To the owner.</summary>
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(m_zdo.m_owner, method, args);

    // Every peer is this process: the handler runs once, as the target peer (as this one for everybody).
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (!m_rpcs.TryGetValue(method, out var f)) return;
        long sender = s_peer;
        if (target != Everybody) s_peer = target;
        try { f(sender, args); }
        finally { s_peer = sender; }
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncBodyVelocity;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

// ------------------------------------------------------------------ world, camera, sound

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>The flat world's ground, a little above the water.</summary>
    public float m_groundHeight = 32f;

    void Awake()
    {
        instance = this;
        Physics.groundHeight = m_groundHeight;
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    void Awake() => instance = this;

    // game: each frame the camera is placed where GetCameraPosition says.
    void LateUpdate()
    {
        if (!Player.m_localPlayer) return;
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    /// <summary>At the camera point of what the player sits in, else over the player's shoulder.</summary>
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player p = Player.m_localPlayer;
        Transform point = p.GetAttachCamera();
        if (point)
        {
            pos = point.position;
            rot = point.rotation;
            return;
        }
        Vector3 look = p.m_lookDir.sqrMagnitude > 0.01f ? p.m_lookDir.normalized : p.transform.forward;
        pos = p.m_eye.position - look * 4f + p.transform.right * 0.5f + Vector3.up * 0.5f;
        rot = Quaternion.LookRotation(look);
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;

    void Awake() => instance = this;
}
