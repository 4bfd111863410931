/*
 * Builds two mono 44.1 kHz clips in code and creates each one on the first read of its property: a
 * looping jet sound and a three-second spool-up. Both use a fixed-seed System.Random, so every run
 * produces the same samples. PlaneSeat and PlaneDoor pass hover text and interaction to the
 * PlaneController found on a parent. They return an empty string or false when there is none.
 */
using System;
using UnityEngine;

namespace SonsuzSandik.Plane;

/// <summary>Uçak sesleri kodla üretiliyor: döngülü jet sesi ve motor çalışma sesi.</summary>
internal static class PlaneAudio
{
    const int Rate = 44100;
    static AudioClip s_jet, s_spool;

    /// <summary>
    /// Created lazily and cached statically, so every user shares one clip instance.
    /// </summary>
    public static AudioClip Jet => s_jet ?? (s_jet = MakeJet());
    public static AudioClip Spool => s_spool ?? (s_spool = MakeSpool());

    /// <summary>Jet döngüsü: filtrelenmiş gürültü + türbin uğultusu ve harmonikleri + alçak dalgalanma;
    /// sonu başına karıştırılarak kesintisiz döngü yapılıyor.</summary>
    static AudioClip MakeJet()
    {
        // 88200 samples is two seconds at Rate.
        int n = 88200;
        var s = new float[n];
        var rnd = new System.Random(747);
        // lp1 and lp2 are one-pole low-pass states: coefficient 0.05 gives a deep rumble and 0.35
        // a brighter band. bpa holds the previous lp2, so hiss is a first difference, which acts
        // as a high-pass.
        float lp1 = 0f, lp2 = 0f, bpa = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float w = (float)(rnd.NextDouble() * 2 - 1);
            lp1 += (w - lp1) * 0.05f;             // gürültü
            lp2 += (w - lp2) * 0.35f;
            float hiss = lp2 - bpa; bpa = lp2;    // tiz hışırtı
            // The 1200 Hz tone is frequency-modulated by a 3 Hz sine with 0.6 rad depth, plus
            // fixed partials at 2400 and 600 Hz.
            float tone = 0.22f * Mathf.Sin(2 * Mathf.PI * 1200f * t + 0.6f * Mathf.Sin(2 * Mathf.PI * 3f * t))
                       + 0.12f * Mathf.Sin(2 * Mathf.PI * 2400f * t) + 0.10f * Mathf.Sin(2 * Mathf.PI * 600f * t); // turbin uğultusu + harmonik
            // A 55 Hz hum whose gain swings between 0.4 and 1.0 at 4 Hz, before the 0.25 factor.
            float wob = 0.25f * Mathf.Sin(2 * Mathf.PI * 55f * t) * (0.7f + 0.3f * Mathf.Sin(2 * Mathf.PI * 4f * t));
            s[i] = lp1 * 1.6f + hiss * 0.5f + tone * 0.5f + wob;
            s[i] *= 0.45f;
        }
        // The last 4000 samples are cut off, leaving 84200 (about 1.9 s), and are used only for
        // the crossfade below.
        var loop = new float[n - 4000];
        Array.Copy(s, loop, loop.Length);
        for (int k = 0; k < 4000; k++) // döngü geçişi
        {
            float a = k / 4000f;
            // At k=0 the sample is entirely s[84200], which directly follows the loop's last
            // sample s[84199]. This makes the wrap seamless. By k=4000 the mix has faded fully
            // into the original head.
            loop[k] = s[k] * a + s[loop.Length + k] * (1 - a);
        }
        var clip = AudioClip.Create("jet_loop", loop.Length, 1, Rate, false);
        clip.SetData(loop, 0);
        return clip;
    }

    /// <summary>Motor çalışma sesi: 3 sn boyunca 150→1300 Hz yükselen ton + artan gürültü.</summary>
    static AudioClip MakeSpool()
    {
        float len = 3f;
        // 3 s at 44100 Hz gives 132300 samples.
        int n = (int)(Rate * len);
        var s = new float[n];
        var rnd = new System.Random(1);
        float ph = 0f, lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float p = t / len;
            // SmoothStep eases the sweep at both ends; at p=0.5 the frequency is 725 Hz.
            float f = Mathf.Lerp(150f, 1300f, Mathf.SmoothStep(0f, 1f, p));
            // Accumulating phase keeps the waveform continuous while f changes, where sin(2πft)
            // would jump.
            ph += 2 * Mathf.PI * f / Rate;
            float w = (float)(rnd.NextDouble() * 2 - 1);
            // The filter coefficient rises from 0.01 to 0.08, so the noise brightens, and its
            // level also grows with p.
            lp += (w - lp) * Mathf.Lerp(0.01f, 0.08f, p);
            // 0.2 s fade-in and 0.6 s fade-out; for example, at t=2.7 s the envelope is 0.3/0.6 =
            // 0.5.
            float env = Mathf.Clamp01(t / 0.2f) * Mathf.Clamp01((len - t) / 0.6f);
            s[i] = (0.35f * Mathf.Sin(ph) + lp * 1.5f * p) * env * 0.6f;
        }
        var clip = AudioClip.Create("jet_spool", n, 1, Rate, false);
        clip.SetData(s, 0);
        return clip;
    }
}

/// <summary>Uçaktaki oturma noktası.</summary>
public class PlaneSeat : MonoBehaviour, Hoverable, Interactable
{
    public int m_index;
    /// <summary>
    /// Looked up on every call, so a seat with no PlaneController parent just shows nothing and
    /// refuses interaction.
    /// </summary>
    PlaneController Ctrl => GetComponentInParent<PlaneController>();
    public string GetHoverText() => Ctrl ? Ctrl.SeatHoverText(m_index) : "";
    public string GetHoverName() => Ctrl ? Ctrl.GetHoverName() : "";
    /// <summary>
    /// Held presses are ignored; a Humanoid that is not a Player reaches the controller as null.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Ctrl && Ctrl.InteractSeat(user as Player, m_index);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0f;
}

/// <summary>Uçağın kapısı: uçaktan inmek için.</summary>
public class PlaneDoor : MonoBehaviour, Hoverable, Interactable
{
    PlaneController Ctrl => GetComponentInParent<PlaneController>();
    public string GetHoverText() => Ctrl ? Localization.instance.Localize("Kapı\n[<color=yellow><b>$KEY_Use</b></color>] Uçaktan in") : "";
    public string GetHoverName() => "Kapı";
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Ctrl && Ctrl.ExitThroughDoor(user as Player);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0f;
}
