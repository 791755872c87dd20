/*
 * Covers recolouring with the Material window. Holding RightShift while pressing Place opens the
 * window on the object where it stands, and chosen colours show on it at once. Apply saves them to
 * the object's material key, while Cancel or Close restores the old ones. Items are reached
 * through nearby furniture. Further tests cover shop swatches, repainting after a reload, and
 * verbose logging that survives a failing dump.
 */
using System;
using HangThatBasket;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class RecolourTests
{
    [Fact]
    public void FurnitureIsRecolouredWhereItStands()
    {
        Apartment a = Host.Fresh().Run("hold RightShift", "place Armchair");
        FurnitureLocation armchair = a.Furniture("Armchair");
        Interactable cushion = a.Item("Cushion");

        Assert.Equal("Recolour Armchair", a.Window.Label());
        // The armchair uses channels 1 and 2, so only those swatches are shown and 3 is hidden.
        Assert.Equal("main 1 2", a.Window.Swatches());

        // Setting colour 1 to green shows only on the armchair, and the cushion keeps its red.
        a.Run("colour 1 0 1 0");
        Assert.Equal(new Color(0f, 1f, 0f), armchair.Shown("_Color1"));
        Assert.Equal(new Color(0.8f, 0.1f, 0.1f), cushion.Shown("_Color1"));

        a.Run("apply");
        Assert.Null(a.Window);
        Assert.Equal(new Color(0f, 1f, 0f), armchair.matKey.colour1);
        Assert.Equal("Fabric", armchair.matKey.baseMaterial.name);
        // Apply also leaves the room in decor edit and logs the cushion as pinned, while the
        // cushion's colour stays unchanged.
        Assert.True(a.LivingRoom.decorEdit);
        Assert.Equal(new Color(0.8f, 0.1f, 0.1f), cushion.mk.colour1);
        Assert.Contains("[Recolour] pinned Cushion in Living room", Host.Log.ToString());

        a.Run("release RightShift", "place Armchair");
        Assert.True(a.Pac.furniturePlacementMode);
        Assert.Same(armchair.furniture, a.Pac.furnPlacement.preset);
    }

    [Fact]
    public void CancelAndClosingTheWindowPutTheOldColoursBack()
    {
        Apartment a = Host.Fresh().Run("hold RightShift", "place Armchair", "colour 1 0 1 0", "cancel");
        FurnitureLocation armchair = a.Furniture("Armchair");
        Assert.Equal(new Color(0.8f, 0.1f, 0.1f), armchair.Shown("_Color1"));

        a.Run("place Armchair", "colour 2 1 1 0", "close");
        Assert.Equal(new Color(0.1f, 0.1f, 0.6f), armchair.Shown("_Color2"));
        Assert.Equal(new Color(0.8f, 0.1f, 0.1f), armchair.matKey.colour1);
        Assert.False(a.LivingRoom.decorEdit);

        // Once ended, the next Place is a recolour again rather than a leftover one.
        a.Run("place Bookshelf");
        Assert.Equal("main 1", a.Window.Swatches());
    }

    [Fact]
    public void ItemsAreRecolouredThroughFurnitureNearby()
    {
        Apartment a = Host.Fresh().Run("hold RightShift", "place Basket");
        Assert.Equal("Recolour Basket", a.Window.Label());
        // The basket paints only channel 1 and the vase only channel 2, so each window shows just
        // that one swatch.
        Assert.Equal("main 1", a.Window.Swatches());
        a.Run("colour 1 1 0 0", "apply");
        Assert.Equal(new Color(1f, 0f, 0f), a.Item("Basket").mk.colour1);
        Assert.True(a.LivingRoom.decorEdit);

        a.Run("place Vase");
        Assert.Equal("main 2", a.Window.Swatches());
        a.Run("colour 2 0 0 1", "apply");
        Assert.Equal(new Color(0f, 0f, 1f), a.Item("Vase").mk.colour2);
        Assert.Equal(new Color(0f, 0f, 1f), a.Item("Vase").Shown("_Color2"));

        // The hallway has no colourable furniture to open the window with, so nothing opens, the
        // target is cleared and a warning is logged.
        a.Run("room Hallway", "place Coat hook");
        Assert.Null(a.Window);
        Assert.Null(Recolour.Target);
        Assert.Contains("[Warning:Hang That Basket] [Recolour] couldn't open the Material window for Coat hook: " +
                        "no colourable furniture nearby to open the window with", Host.Log.ToString());
    }

    [Fact]
    public void TheShopWindowShowsTheSwatchesThePrefabUsesAndFillsEmptyOnes()
    {
        Apartment a = Host.Fresh().Run("shop Sofa");
        Assert.Equal("Place", a.Window.Label());
        // Channel 2 is hidden because the prefab does not use it, and the empty channel 3 is
        // filled with grey.
        Assert.Equal("main 1 3", a.Window.Swatches());
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), a.Window.matKey.colour3);
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), a.Window.colour3Button.colour);
    }

    [Fact]
    public void SavedColoursComeBackAfterARespawn()
    {
        Apartment a = Host.Fresh();
        Material bookshelf = a.Furniture("Bookshelf").furniture.prefab.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        // Right after a reload the armchair still shows grey; the saved red is painted two frames
        // later.
        a.Run("reload");
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), a.Furniture("Armchair").Shown("_Color1"));

        a.Run("frames 2");
        Assert.Equal(new Color(0.8f, 0.1f, 0.1f), a.Furniture("Armchair").Shown("_Color1"));
        Assert.Equal(new Color(0.9f, 0.8f, 0.1f), a.Item("Vase").Shown("_Color2"));
        // The bookshelf keeps the prefab's shared material, so its saved colours caused no
        // repaint.
        Assert.Same(bookshelf, a.Furniture("Bookshelf").meshes[0].sharedMaterial);
    }

    [Fact]
    public void ARespawnRepaintsOnlyColoursPastTheTolerance()
    {
        Apartment a = Host.Fresh();
        Material seat = a.Furniture("Armchair").furniture.prefab.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        // Against the saved (0.8, 0.1, 0.1), red is 0.01 away and green 0.005 away, which is
        // within the tolerance, so the prefab material stays shared.
        seat.SetColor("_Color1", new Color(0.81f, 0.105f, 0.1f));
        seat.SetColor("_Color2", new Color(0.1f, 0.1f, 0.6f));
        a.Run("reload", "frames 3");
        Assert.Same(seat, a.Furniture("Armchair").meshes[0].sharedMaterial);

        // Green now differs by 0.015, which is past the tolerance, so the reload repaints the
        // armchair onto a different material.
        seat.SetColor("_Color1", new Color(0.81f, 0.115f, 0.1f));
        a.Run("reload", "frames 3");
        Assert.NotSame(seat, a.Furniture("Armchair").meshes[0].sharedMaterial);
    }

    [Fact]
    public void VerboseLoggingWritesRecolourAndDiagLinesAndAFailingDumpBreaksNothing()
    {
        Apartment a = Host.Fresh();
        // With Verbose off no [Recolour] line is written; it is switched back on for the rest of
        // the test.
        Plugin.Verbose.Value = false;
        a.Run("hold RightShift", "place Armchair", "cancel");
        Assert.DoesNotContain("[Recolour]", Host.Log.ToString());
        Plugin.Verbose.Value = true;

        a.Run("place Vase", "colour 2 0 0 1", "apply", "shop Sofa");
        string log = Host.Log.ToString();
        Assert.Contains("[Recolour] recolouring Vase", log);
        Assert.Contains("[Diag] ==== item Vase ====", log);
        Assert.Contains("[Diag] renderer Glaze: material Glaze, colour map 1=False 2=True 3=False", log);
        Assert.Contains("[Recolour] applied to Vase", log);
        Assert.Contains("[Diag] shop window for Sofa: main", log);

        var harmony = new Harmony("tests.failing-dump");
        // A second Harmony instance makes Diagnostics.Renderer throw, to show that the failure is
        // logged as a warning while the window and Apply still work.
        harmony.Patch(AccessTools.Method(typeof(Diagnostics), nameof(Diagnostics.Renderer)),
                      prefix: new HarmonyMethod(typeof(RecolourTests), nameof(Fail)));
        try
        {
            a.Run("cancel", "place Armchair");
            Assert.Contains("[Warning:Hang That Basket] [Diag] dump failed: no renderer today", Host.Log.ToString());
            Assert.Equal("main 1 2", a.Window.Swatches());
            a.Run("colour 1 0 1 0", "apply");
            Assert.Equal(new Color(0f, 1f, 0f), a.Furniture("Armchair").matKey.colour1);
        }
        finally { harmony.UnpatchAll("tests.failing-dump"); }
    }

    /// <summary>
    /// Declared as returning bool so it can serve as a Harmony prefix; it always throws before
    /// returning.
    /// </summary>
    static bool Fail() => throw new InvalidOperationException("no renderer today");
}
