/*
 * Loads the plugin into a fresh host and checks, in one pass, the startup log line, the settings
 * file written under BepInEx/config, the exact set of methods Harmony has patched, and that the
 * recolour and pagination components are live in the scene.
 */
using System.IO;
using System.Linq;
using HangThatBasket;
using HarmonyLib;
using Xunit;

public class LoadingTests
{
    [Fact]
    public void LoadReadsTheSettingsFileAppliesEveryPatchAndStartsBothComponents()
    {
        Host.Fresh();

        // The whole line must match, so changing any default key, toggle or version string means
        // updating it here.
        Assert.Contains("[Info   :Hang That Basket] Hang That Basket 1.2.1 loaded. Force place: F8, ignore restrictions: True " +
                        "(toggle: F7), recolour: RightShift + Place, remember page: True", Host.Loaded);
        Assert.True(Plugin.Verbose.Value);
        string file = File.ReadAllText(Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg"));
        Assert.Contains("Modifier = RightShift", file);
        Assert.Contains("## While placing a 1x1 item, press this to place it right where the preview is.", file);

        // Patched methods are reduced to Type.Method and sorted, so the comparison does not depend
        // on patch order; any patch added or removed must be listed below.
        string[] patched = new Harmony(Plugin.Guid).GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
        Assert.Equal(new[]
        {
            "ApartmentItemElementController.OnPlaceButton", "ApartmentItemsController.ClearSearchButton",
            "ApartmentItemsController.ToggleDisplayClass", "DecorController.ClearSearchButton", "DecorElementController.OnPlaceButton",
            "FurnishingsController.ClearSearchButton", "FurnishingsController.ToggleDisplayClass", "FurnitureLocation.SpawnObject",
            "Interactable.SpawnObject", "MaterialKeyController.CancelButton", "MaterialKeyController.ChangeColourKey",
            "MaterialKeyController.OnGrubUpdate", "MaterialKeyController.OnNewColourSelect", "MaterialKeyController.PlacementButton",
            "MaterialKeyController.UpdatePlacementText", "PlayerApartmentController.ExecutePlacement",
            "PlayerApartmentController.OpenOrUpdateMaterialWindow", "PlayerApartmentController.Update",
            "WindowContentController.OnEnable", "WindowContentController.ReSpawnPagePips",
        }, patched);

        // Checking activeInHierarchy, rather than only finding the objects, shows that both
        // components were started.
        Assert.True(UnityEngine.Object.FindObjectOfType<RecolourUi>().gameObject.activeInHierarchy);
        Assert.True(UnityEngine.Object.FindObjectOfType<PaginationTracker>().gameObject.activeInHierarchy);
    }
}
