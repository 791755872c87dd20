using System;
using System.IO;
using System.Linq;
using HangThatBasket;
using UnityEngine;
using Xunit;

// Harmony patches are applied once per process, so the plug-in is loaded once for all tests and
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    internal static readonly StringWriter Log = new StringWriter();
    internal static readonly string Loaded;

    static Host()
    {
        Console.SetOut(Log);
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg"),
            "[General]\nVerboseLogging = true\n\n[Recolour]\nModifier = RightShift\n");
        new Plugin().Load();
        Loaded = Log.ToString();
    }

    // A fresh apartment, with the plug-in settled: nothing held, no recolour running and no
    // page remembered, and an empty log.
    internal static Apartment Fresh()
    {
        Apartment a = Apartment.Build();
        foreach (KeyCode k in Enum.GetValues<KeyCode>()) Input.Release(k);
        a.Do("frames 62");
        Log.GetStringBuilder().Clear();
        return a;
    }

    internal static Apartment Run(this Apartment a, params string[] actions)
    {
        foreach (string action in actions) a.Do(action);
        return a;
    }

    internal static Color Shown(this FurnitureLocation loc, string property) => loc.meshes[0].sharedMaterial.GetColor(property);

    internal static Color Shown(this Interactable it, string property) => it.controller.meshes[0].sharedMaterial.GetColor(property);

    internal static string Swatches(this MaterialKeyController kc) =>
        string.Join(" ", new[] { ("main", kc.mainColourButton, kc.mainColourUnused), ("1", kc.colour1Button, kc.colour1Unused),
                                 ("2", kc.colour2Button, kc.colour2Unused), ("3", kc.colour3Button, kc.colour3Unused) }
            .Where(s => s.Item2.gameObject.activeSelf && !s.Item3.gameObject.activeSelf).Select(s => s.Item1));

    internal static string Label(this MaterialKeyController kc) => kc.placementButton.GetComponentInChildren<TMPro.TMP_Text>(true).text;
}
