using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

// The start: the host loads the mod, then what it registered is printed.
Host.Start();

Localization loc = Localization.instance;
string Describe(GameObject prefab)
{
    Piece p = prefab.GetComponent<Piece>();
    string recipe = string.Join(", ", p.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}" + (r.m_recover ? " (recovered)" : "")));
    string station = p.m_craftingStation ? p.m_craftingStation.gameObject.name : "none";
    return $"{prefab.name}: \"{loc.Localize(p.m_name)}\", category {p.m_category}, recipe [{recipe}], station {station}";
}

Console.WriteLine();
Console.WriteLine("Hammer pieces:");
var hammer = PieceManager.Instance.GetPieceTable("Hammer").m_pieces;
foreach (GameObject prefab in hammer) Console.WriteLine("  " + Describe(prefab));

Console.WriteLine("Plain prefabs:");
foreach (GameObject prefab in PrefabManager.Instance.Prefabs.Where(p => !hammer.Contains(p)))
    Console.WriteLine("  " + Describe(prefab));

GameObject chest = PrefabManager.Instance.GetPrefab("piece_sonsuzsandik");
Container c = chest.GetComponent<Container>();
Console.WriteLine($"Endless Chest: container {c.m_name}, {c.m_width} x {c.m_height}, {c.m_privacy}, scale {chest.transform.localScale.x}");
