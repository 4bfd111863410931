/*
 * Entry point of the BepInEx plugin. Awake binds every configuration entry into shared static
 * fields, registers English and Turkish display strings, defers AddPiece to Jotunn's
 * vanilla-prefabs event and applies the assembly's Harmony patches. The inventory patches and the
 * search box read these static entries, so Awake must have run first. AddPiece clones a chest
 * prefab into the endless chest and gives its Container the name token that the inventory patches
 * look for. It then registers the vehicles, wrapping each step in its own try block.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SonsuzSandik
{
    /// <summary>
    /// NotEnforced compatibility with no version strictness means Jotunn does not require
    /// connecting peers to have this plugin or a matching version.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also serves as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "cytalio.sonsuzsandik";
        public const string Name = "zenvovik";
        public const string Version = "1.4.0";
        /// <summary>
        /// PieceName is the bare prefab and translation key. InventoryToken adds the leading $ of a
        /// localization token and is assigned as both the piece name and the Container name, which
        /// Endless.IsOurs compares against.
        /// </summary>
        public const string PieceName = "piece_sonsuzsandik";
        public const string InventoryToken = "$piece_sonsuzsandik";
        /// <summary>
        /// Columns are fixed at 8, and only the row count changes at runtime.
        /// </summary>
        public const int Width = 8;

        /// <summary>
        /// These fields are null until Awake assigns them. Other code reads .Value when it needs a
        /// setting, but Scale is read once when the piece prefab is built, so changing it takes a
        /// restart.
        /// </summary>
        internal static ConfigEntry<int> MinRows;
        internal static ConfigEntry<int> FreeRows;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<float> SearchWidth;
        internal static ConfigEntry<float> SearchOffsetX;
        internal static ConfigEntry<float> SearchOffsetY;
        internal static ConfigEntry<bool> CarBuildable;
        internal static ConfigEntry<Color> CarColor;
        internal static ConfigEntry<float> CarMaxSpeed;
        internal static ConfigEntry<float> CarBoostSpeed;
        internal static ConfigEntry<float> CarPower;
        internal static ConfigEntry<float> CarCamDistance;
        internal static ConfigEntry<bool> PlaneBuildable;
        internal static ConfigEntry<float> PlaneScale;
        internal static ConfigEntry<float> PlaneTakeoffSpeed;
        internal static ConfigEntry<float> PlaneMaxSpeed;
        internal static ConfigEntry<float> PlaneThrust;
        internal static ConfigEntry<float> PlaneCamDistance;
        internal static ConfigEntry<float> CarVolume;
        internal static ConfigEntry<float> SeatHeight;
        internal static ConfigEntry<float> SeatForward;
        internal static ConfigEntry<KeyCode> HornKey;
        internal static ConfigEntry<KeyCode> LightsKey;

        /// <summary>
        /// Exposes the plugin's logger statically so code outside this instance can log.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // Bind loads the stored value or writes the default on first run. Section and key
            // strings identify entries in the config file, so renaming one makes previously saved
            // values be ignored.
            MinRows = Config.Bind("Sandik", "MinSatir", 6,
                "Sandigin en az kac satir gosterecegi (8 sutun).");
            FreeRows = Config.Bind("Sandik", "BosSatir", 2,
                "Son dolu satirin altinda her zaman bos tutulacak satir sayisi (sinirsizlik bu sekilde saglanir).");
            Scale = Config.Bind("Sandik", "Boyut", 1.25f,
                "Sandik modelinin buyuklugu (oyunu yeniden baslatinca uygulanir).");
            SearchWidth = Config.Bind("Arama", "Genislik", 230f, "Arama kutusunun genisligi.");
            SearchOffsetX = Config.Bind("Arama", "KaydirX", 0f, "Arama kutusu yatay kaydirma (konum kotuyse buradan ayarla).");
            SearchOffsetY = Config.Bind("Arama", "KaydirY", 0f, "Arama kutusu dikey kaydirma.");
            CarBuildable = Config.Bind("Araba", "Yapabilir", false, "Arabayi Hammer menusunde gosterir (sadece bu bilgisayarda).");
            CarColor = Config.Bind("Araba", "Renk", new Color(0.92f, 0.92f, 0.93f), "Boya rengi (sadece senin ekraninda).");
            CarMaxSpeed = Config.Bind("Araba", "MaksHiz", 120f, "Normal azami hiz (km/s).");
            CarBoostSpeed = Config.Bind("Araba", "TurboHiz", 170f, "Shift basiliyken azami hiz (km/s).");
            CarPower = Config.Bind("Araba", "Guc", 1f, "Motor gucu carpani (1 = 3000 Nm/teker, 4 ceker).");
            CarCamDistance = Config.Bind("Araba", "KameraMesafe", 8f, "Takip kamerasinin arabaya uzakligi.");
            PlaneBuildable = Config.Bind("Ucak", "Yapabilir", false, "747'yi Hammer menusunde gosterir (sadece bu bilgisayarda).");
            PlaneScale = Config.Bind("Ucak", "Boyut", 0.9f,
                "Ucak boyutu (1 = gercek 747). Icinde yurumek icin 0.85+ onerilir. Herkeste ayni olmali, oyunu yeniden baslatinca uygulanir.");
            PlaneTakeoffSpeed = Config.Bind("Ucak", "KalkisHizi", 70f, "Havalanma hizi (km/s). Dusuk = kisa pist.");
            PlaneMaxSpeed = Config.Bind("Ucak", "MaksHiz", 320f, "Tam gazda azami hiz (km/s).");
            PlaneThrust = Config.Bind("Ucak", "Itki", 9f, "Hizlanma (m/s2). Yuksek = daha kisa kalkis.");
            PlaneCamDistance = Config.Bind("Ucak", "KameraMesafe", 60f, "Takip kamerasi uzakligi (boyutla carpilir).");
            CarVolume = Config.Bind("Araba", "SesSeviyesi", 0.8f, "Motor/korna ses seviyesi (0-1).");
            SeatHeight = Config.Bind("Araba", "KoltukYukseklik", 0f, "Oturma yuksekligi duzeltmesi (karakter gomulu/havada gorunurse).");
            SeatForward = Config.Bind("Araba", "KoltukIleri", 0f, "Oturma ileri/geri duzeltmesi.");
            HornKey = Config.Bind("Araba", "KornaTusu", KeyCode.H, "Korna.");
            LightsKey = Config.Bind("Araba", "FarTusu", KeyCode.L, "Farlari ac/kapa.");

            // Translations are added immediately. The piece is deferred to the prefabs event
            // because the game prefabs it copies are not yet available during Awake.
            AddLocalization();
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;

            // Patches every [HarmonyPatch] class in this assembly, including InventoryPatches.
            new HarmonyLib.Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        private void AddLocalization()
        {
            // Each dictionary maps keys without $ to display text. lang is passed by ref, so it is
            // reassigned before the second call.
            var loc = LocalizationManager.Instance.GetLocalization();
            string lang = "English";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { PieceName, "Endless Chest" },
                { "piece_sonsuzsandik_desc", "A mighty chest with unlimited storage." },
                { "piece_renvora_car", "Mercedes-Benz GLS 580" },
                { "piece_renvora_car_desc", "Vroom." },
                { "piece_renvora_747", "Boeing 747" },
                { "piece_renvora_747_desc", "Short take-off jumbo jet." },
            });
            lang = "Turkish";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { PieceName, "Sonsuz Sandık" },
                { "piece_sonsuzsandik_desc", "Sınırsız eşya alan heybetli sandık." },
                { "piece_renvora_car", "Mercedes-Benz GLS 580" },
                { "piece_renvora_car_desc", "Vınnn." },
                { "piece_renvora_747", "Boeing 747" },
                { "piece_renvora_747_desc", "Kısa pistten kalkan jumbo jet." },
            });
        }

        private void AddPiece()
        {
            // Unsubscribing first means a repeated event cannot register the pieces twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
            try
            {
                // Name and Description are $ tokens that resolve through the translations added in
                // AddLocalization.
                PieceConfig config = new PieceConfig
                {
                    Name = InventoryToken,
                    Description = "$piece_sonsuzsandik_desc",
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Furniture,
                };

                // Build cost and crafting station are copied from the wooden chest when its prefab
                // exists, and requirements with no resource item are dropped. Otherwise the
                // fallback is 10 Wood at the workbench.
                GameObject chestSource = PrefabManager.Instance.GetPrefab("piece_chest_wood");
                Piece woodChest = chestSource?.GetComponent<Piece>();
                if (woodChest != null)
                {
                    config.Requirements = woodChest.m_resources
                        .Where(r => r.m_resItem != null)
                        .Select(r => new RequirementConfig(
                            r.m_resItem.gameObject.name,
                            r.m_amount,
                            r.m_amountPerLevel,
                            r.m_recover))
                        .ToArray();
                    if (woodChest.m_craftingStation != null)
                    {
                        config.CraftingStation = woodChest.m_craftingStation.gameObject.name;
                    }
                }
                else
                {
                    config.Requirements = new[]
                    {
                        new RequirementConfig("Wood", 10, 0, true),
                    };
                    config.CraftingStation = "piece_workbench";
                }

                // The piece is cloned from the black-metal chest prefab, so its model and
                // Container come from there, and the lines below override the Container's
                // settings.
                CustomPiece piece = new CustomPiece(PieceName, "piece_chest_blackmetal", config);
                GameObject prefab = piece.PiecePrefab;
                // Scale is clamped to 0.5–3, so a configured 5 gives 3. It is applied to the
                // prefab once.
                prefab.transform.localScale = Vector3.one * Mathf.Clamp(Scale.Value, 0.5f, 3f);

                Container chest = prefab.GetComponent<Container>();
                // This name assignment is what makes these chests' inventories match
                // Endless.IsOurs. The starting height is MinRows floored at 1, and the patches
                // then rewrite any SetHeight call on it.
                chest.m_name = InventoryToken;
                chest.m_width = Width;
                chest.m_height = Mathf.Max(1, MinRows.Value);
                // Public privacy and disabled auto-destroy open the chest to every player and stop
                // it being removed when empty.
                chest.m_privacy = Container.PrivacySetting.Public;
                chest.m_autoDestroyEmpty = false;

                PieceManager.Instance.AddPiece(piece);
                Log.LogInfo("Sonsuz Sandik eklendi.");
            }
            catch (Exception e)
            {
                // Failure is only logged, so the vehicle registrations below still run.
                Log.LogError("Sonsuz Sandik eklenemedi: " + e);
            }

            // Each vehicle has its own try, so one failing does not prevent the other from
            // registering.
            try
            {
                Car.CarPrefab.Register();
            }
            catch (Exception e)
            {
                Log.LogError("Araba eklenemedi: " + e);
            }

            try
            {
                Plane.PlanePrefab.Register();
            }
            catch (Exception e)
            {
                Log.LogError("Ucak eklenemedi: " + e);
            }
        }
    }
}
