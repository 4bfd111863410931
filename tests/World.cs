using System.Collections.Generic;
using UnityEngine;
using Xunit;

// Harmony patches and the mod's statics are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The start, done once per test run as the host does it, and the pieces a test places in the
/// stand-in world, taken away again before the next test.
/// </summary>
public static class World
{
    public static SonsuzSandik.Plugin Plugin;
    static readonly List<GameObject> s_placed = new List<GameObject>();

    public static void Reset()
    {
        if (Plugin == null) Plugin = Host.Start();
        foreach (GameObject go in s_placed) Object.Destroy(go);
        s_placed.Clear();
        Input.ReleaseAll();
        EngineLoop.Step();
        ZNetView.s_peer = 1L;
        Player.m_localPlayer = null;
        MessageHud.s_shown.Clear();
        Chat.instance.m_typing = false;
    }

    /// <summary>Places a registered piece as the game does: a live copy of its prefab.</summary>
    public static GameObject Place(string prefab, Vector3 pos)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
        s_placed.Add(go);
        return go;
    }

    public static Player NewPlayer(Vector3 pos, bool local = true)
    {
        var go = new GameObject("Player");
        go.transform.position = pos;
        Player p = go.AddComponent<Player>();
        if (local) Player.m_localPlayer = p;
        s_placed.Add(go);
        return p;
    }

    public static float Ground => ZoneSystem.instance.GetGroundHeight(Vector3.zero);
}
