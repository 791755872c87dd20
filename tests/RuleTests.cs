/*
 * Unit tests for the plugin's helpers: reading colour-map channels from materials, restricting and
 * filling channel masks, cleaning preset names, the 1x1 class rule, and keeping a placement's
 * covered cells in step with its anchor.
 */
using System.Collections.Generic;
using HangThatBasket;
using UnityEngine;
using Xunit;

public class RuleTests
{
    static MeshRenderer Renderer(Apartment a, string furniture) => a.Furniture(furniture).meshes[0];

    [Fact]
    public void MaskReadsTheChannelsOfAColourMapAndNothingWithoutOne()
    {
        Apartment a = Host.Fresh();
        Assert.Equal(new[] { true, false, true }, Mask.Channels(Renderer(a, "Bookshelf").sharedMaterial));
        Assert.Null(Mask.Channels(a.Furniture("Armchair").meshes[1].sharedMaterial));
        // Usage combines the channels of several renderers, here into all three, and a set whose
        // only renderer has no colour map yields null.
        Assert.Equal(new[] { true, true, true }, Mask.Usage(new[] { Renderer(a, "Bookshelf"), Renderer(a, "Armchair") }));
        Assert.Null(Mask.Usage(new[] { a.Furniture("Armchair").meshes[1] }));
    }

    [Fact]
    public void RestrictKeepsOnlyAllowedChannelsAndPassesUnknownsThrough()
    {
        bool[] used = { true, false, true };
        // Restrict changes the used array in place and returns it, clearing channel 3 because it
        // is not allowed; a null allowed mask leaves the array as it is, and a null used mask
        // stays null.
        Assert.Same(used, Mask.Restrict(used, new[] { true, true, false }));
        Assert.Equal(new[] { true, false, false }, used);
        Assert.Equal(new[] { true, false, false }, Mask.Restrict(used, null));
        Assert.Null(Mask.Restrict(null, new[] { true, true, true }));
    }

    [Fact]
    public void FillEmptyFillsOnlyUsedEmptySlotsFromTheFirstRendererThatPaintsThem()
    {
        Apartment a = Host.Fresh();
        MeshRenderer shelves = Renderer(a, "Bookshelf");
        shelves.sharedMaterial.SetColor("_Color3", new Color(0.2f, 0.3f, 0.4f, 0f));
        var key = new Toolbox.MaterialKey { colour1 = new Color(1f, 0f, 0f) };
        var renderers = new List<MeshRenderer> { a.Furniture("Armchair").meshes[1], shelves };

        // Colour1 already holds red and is left alone, and colour2 keeps alpha 0 because neither
        // renderer paints it. Colour3 takes the bookshelf's value with alpha raised to 1, and the
        // armchair renderer with no colour map is passed over.
        Assert.True(Mask.FillEmpty(key, new[] { true, true, true }, renderers));
        Assert.Equal(new Color(1f, 0f, 0f), key.colour1);
        Assert.Equal(0f, key.colour2.a);
        Assert.Equal(new Color(0.2f, 0.3f, 0.4f, 1f), key.colour3);
        // Nothing is left to fill, so a second call returns false.
        Assert.False(Mask.FillEmpty(key, new[] { true, true, true }, renderers));
    }

    [Fact]
    public void CleanNameCutsWhatToStringAppends()
    {
        Assert.Equal("Chair", Plugin.CleanName(new FurniturePreset { name = "Chair" }));
        // An empty name leaves only the appended suffix, and that suffix is returned.
        Assert.Equal(" (FurniturePreset)", Plugin.CleanName(new FurniturePreset { name = "" }));
        Assert.Equal("null", Plugin.CleanName(null));
    }

    [Fact]
    public void OnlyPresetsWhoseClassesAreAll1x1AreOneByOne()
    {
        var preset = new FurniturePreset();
        // A preset with no classes is not 1x1; one class named "1x1 wall" makes it 1x1, and adding
        // a 2x1 class undoes that.
        Assert.False(Placement.IsOneByOne(preset));
        preset.classes.Add(new FurnitureClass { name = "1x1 wall" });
        Assert.True(Placement.IsOneByOne(preset));
        preset.classes.Add(new FurnitureClass { name = "2x1" });
        Assert.False(Placement.IsOneByOne(preset));
    }

    [Fact]
    public void SyncCoversMakesTheAnchorTheOnlyCellButLeavesABiggerListAlone()
    {
        var anchor = new NewNode();
        var fp = new PlayerApartmentController.FurniturePlacement { anchorNode = anchor };
        Placement.SyncCovers(fp);
        Assert.Same(anchor, fp.coversNodes[0]);
        Assert.Equal(1, fp.coversNodes.Count);

        // A single cell that is not the anchor is replaced by the anchor, but a list of two cells
        // keeps its count of two.
        fp.coversNodes[0] = new NewNode();
        Placement.SyncCovers(fp);
        Assert.Same(anchor, fp.coversNodes[0]);

        fp.coversNodes.Add(new NewNode());
        Placement.SyncCovers(fp);
        Assert.Equal(2, fp.coversNodes.Count);
        Assert.Same(anchor, fp.coversNodes[0]);
    }
}
