// Stand-in for the game's own classes that the plug-in patches and reads: presets, rooms and
// their furniture and items, the material painter, the Material window, placement and the decor
// menu's lists. Each does plainly what the game does at the points the plug-in touches.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2Cpp = Il2CppSystem.Collections.Generic;

/// <summary>
/// Placement starts in one of two ways: MaterialKeyController.PlacementButton hands over the
/// window's preset and key, and DecorElementController.OnPlaceButton takes a piece out of its
/// room's clusters, destroys its object and reuses its preset and key. From then on, each
/// PlayerApartmentController.Update run rebuilds the anchor and covered cells from placementNode,
/// and only a floor node counts as allowed. ExecutePlacement always subtracts the cost; it files
/// the piece in the anchor's room and spawns it only when there is an anchor, then ends placement
/// either way. OpenOrUpdateMaterialWindow builds the Material window on its first call.
/// WindowContentController keeps its page between 1 and the list's page count.
/// </summary>
public class Toolbox
{
    public class MaterialKey : Il2CppSystem.Object
    {
        public MaterialGroupPreset baseMaterial;
        public Color mainColour, colour1, colour2, colour3;
        public float grubiness;
    }
}

public class MaterialGroupPreset : UnityEngine.Object
{
    public enum MaterialColour { none, custom }

    public class MaterialVariation : Il2CppSystem.Object
    {
        public MaterialColour colour1, colour2, colour3;
    }
}

public class FurnitureClass : UnityEngine.Object { }

public class FurniturePreset : UnityEngine.Object
{
    public enum ShareColours { none, share }

    public Il2Cpp.List<FurnitureClass> classes = new Il2Cpp.List<FurnitureClass>();
    public Il2Cpp.List<MaterialGroupPreset.MaterialVariation> variations = new Il2Cpp.List<MaterialGroupPreset.MaterialVariation>();
    public ShareColours shareColours;
    public bool inheritColouringFromDecor;
    public GameObject prefab;
    public int cost;
}

public class InteractablePreset : UnityEngine.Object
{
    public enum InteractableColourSetting { NotApplicable, custom }

    public bool useOwnColourSettings, inheritColouringFromDecor, shareColoursWithFurniture;
    public InteractableColourSetting mainColour, customColour1, customColour2, customColour3;
    public GameObject prefab;
}

public class NewNode : Il2CppSystem.Object
{
    public string name;
    public NewRoom room;
    public bool floor;
}

public class NewRoom : UnityEngine.Object
{
    public bool decorEdit;
    public Il2Cpp.List<FurnitureClusterLocation> furniture = new Il2Cpp.List<FurnitureClusterLocation>();
    public Il2Cpp.List<Interactable> items = new Il2Cpp.List<Interactable>();
    public Il2Cpp.List<NewNode> nodes = new Il2Cpp.List<NewNode>();
}

public class FurnitureClusterLocation : Il2CppSystem.Object
{
    public Il2Cpp.List<FurnitureLocation> clusterList = new Il2Cpp.List<FurnitureLocation>();
}

public class FurnitureLocation : Il2CppSystem.Object
{
    static int lastId;

    public int id = ++lastId;
    public FurniturePreset furniture;
    public Toolbox.MaterialKey matKey;
    public NewNode anchorNode;
    public GameObject spawnedObject;
    public Il2Cpp.List<MeshRenderer> meshes;
    public Il2Cpp.List<Interactable> spawnedInteractables = new Il2Cpp.List<Interactable>();

    // A new copy of the prefab, then the items that stand on it; the saved colours are not
    // painted on.
    public void SpawnObject()
    {
        UnityEngine.Object.Destroy(spawnedObject);
        spawnedObject = UnityEngine.Object.Instantiate(furniture.prefab);
        meshes = new Il2Cpp.List<MeshRenderer>();
        foreach (MeshRenderer r in spawnedObject.GetComponentsInChildren<MeshRenderer>(true)) meshes.Add(r);
        foreach (Interactable it in spawnedInteractables) it.SpawnObject();
    }
}

public class InteractableController : MonoBehaviour
{
    public Il2Cpp.List<MeshRenderer> meshes = new Il2Cpp.List<MeshRenderer>();
}

public class Interactable : Il2CppSystem.Object
{
    public InteractablePreset preset;
    public Toolbox.MaterialKey mk;
    public FurnitureLocation furnitureParent;
    public NewRoom worldObjectRoomParent;
    public GameObject spawnedObject;
    public InteractableController controller;

    // A new copy of the prefab, under the furniture it belongs to.
    public void SpawnObject()
    {
        UnityEngine.Object.Destroy(spawnedObject);
        spawnedObject = UnityEngine.Object.Instantiate(preset.prefab);
        if (furnitureParent?.spawnedObject != null) spawnedObject.transform.parent = furnitureParent.spawnedObject.transform;
        controller = spawnedObject.AddComponent<InteractableController>();
        foreach (MeshRenderer r in spawnedObject.GetComponentsInChildren<MeshRenderer>(true)) controller.meshes.Add(r);
    }
}

public class MaterialsController
{
    public static MaterialsController Instance { get; set; }

    // A new copy of the renderer's material with the key's colours; a colour with zero alpha
    // leaves its property as it is.
    public void ApplyMaterialKey(MeshRenderer renderer, Toolbox.MaterialKey key)
    {
        var m = new Material(renderer.sharedMaterial);
        Set(m, "_BaseColor", key.mainColour);
        Set(m, "_Color1", key.colour1);
        Set(m, "_Color2", key.colour2);
        Set(m, "_Color3", key.colour3);
        renderer.sharedMaterial = m;
    }

    static void Set(Material m, string property, Color c)
    {
        if (c.a > 0f && m.HasProperty(property)) m.SetColor(property, c);
    }
}

public class InfoWindow : MonoBehaviour { }

public class ButtonController : MonoBehaviour
{
    public bool interactable = true;
    public Color colour;

    public void SetInteractable(bool value) => interactable = value;
}

public class MaterialKeyController : MonoBehaviour
{
    public Toolbox.MaterialKey matKey;
    public FurniturePreset furniture;
    public ButtonController mainColourButton, colour1Button, colour2Button, colour3Button, placementButton;
    public RectTransform mainColourUnused, colour1Unused, colour2Unused, colour3Unused;

    public void SetButtonsToKey(Toolbox.MaterialKey key)
    {
        mainColourButton.colour = key.mainColour;
        colour1Button.colour = key.colour1;
        colour2Button.colour = key.colour2;
        colour3Button.colour = key.colour3;
    }

    public void UpdatePlacementText() => placementButton.GetComponentInChildren<TMP_Text>(true).text = "Place";

    public void ChangeColourKey(Toolbox.MaterialKey key)
    {
        matKey = key;
        SetButtonsToKey(key);
    }

    // The colour picker's choice for swatch 0 (main) to 3.
    public void OnNewColourSelect(int swatch, Color colour)
    {
        if (swatch == 0) matKey.mainColour = colour;
        else if (swatch == 1) matKey.colour1 = colour;
        else if (swatch == 2) matKey.colour2 = colour;
        else matKey.colour3 = colour;
        SetButtonsToKey(matKey);
    }

    public void OnGrubUpdate(float grubiness) => matKey.grubiness = grubiness;

    // The shop's choice goes into placement with the window's colours.
    public void PlacementButton()
    {
        PlayerApartmentController pac = PlayerApartmentController.Instance;
        pac.furnPlacement = new PlayerApartmentController.FurniturePlacement { preset = furniture, materialKey = matKey };
        pac.furniturePlacementMode = true;
        pac.materialKeyWindow.gameObject.SetActive(false);
    }

    public void CancelButton() => PlayerApartmentController.Instance.materialKeyWindow.gameObject.SetActive(false);
}

public class PlayerApartmentController : MonoBehaviour
{
    public class FurniturePlacement : Il2CppSystem.Object
    {
        public FurniturePreset preset;
        public Toolbox.MaterialKey materialKey;
        public NewNode anchorNode;
        public Il2Cpp.List<NewNode> coversNodes;
    }

    public static PlayerApartmentController Instance { get; set; }

    public bool furniturePlacementMode, decoratingMode;
    public FurniturePlacement furnPlacement;
    public NewNode placementNode;
    public NewRoom furnPlacementRoom;
    public InfoWindow materialKeyWindow;
    public Interactable itemPlacement;
    public int money;

    public void OpenOrUpdateMaterialWindow(FurniturePreset furn, Toolbox.MaterialKey key, FurnitureLocation location)
    {
        if (materialKeyWindow == null) materialKeyWindow = MakeMaterialWindow();
        materialKeyWindow.gameObject.SetActive(true);
        MaterialKeyController kc = materialKeyWindow.GetComponentInChildren<MaterialKeyController>(true);
        kc.furniture = furn;
        kc.matKey = key;
        kc.SetButtonsToKey(key);
        kc.UpdatePlacementText();
    }

    static InfoWindow MakeMaterialWindow()
    {
        var window = new GameObject("Material window");
        window.SetActive(false);
        var kc = Child(window, "Material key").AddComponent<MaterialKeyController>();
        ButtonController Swatch(string name)
        {
            GameObject b = Child(kc.gameObject, name);
            b.AddComponent<Button>();
            return b.AddComponent<ButtonController>();
        }
        RectTransform Unused(string name)
        {
            GameObject u = Child(kc.gameObject, name + " unused");
            u.SetActive(false);
            return u.AddComponent<RectTransform>();
        }
        (kc.mainColourButton, kc.mainColourUnused) = (Swatch("Main colour"), Unused("Main colour"));
        (kc.colour1Button, kc.colour1Unused) = (Swatch("Colour 1"), Unused("Colour 1"));
        (kc.colour2Button, kc.colour2Unused) = (Swatch("Colour 2"), Unused("Colour 2"));
        (kc.colour3Button, kc.colour3Unused) = (Swatch("Colour 3"), Unused("Colour 3"));
        kc.placementButton = Swatch("Place");
        Child(kc.placementButton.gameObject, "Label").AddComponent<TMP_Text>();
        return window.AddComponent<InfoWindow>();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    // The game's own check allows a spot on a floor node: the preview anchors there and covers
    // it. A left click on an allowed spot places.
    public void Update()
    {
        FurniturePlacement fp = furnPlacement;
        if (!furniturePlacementMode || fp == null) return;
        bool allowed = placementNode != null && placementNode.floor;
        fp.anchorNode = allowed ? placementNode : null;
        fp.coversNodes = new Il2Cpp.List<NewNode>();
        if (!allowed) return;
        fp.coversNodes.Add(placementNode);
        if (Input.GetMouseButtonDown(0)) ExecutePlacement();
    }

    // Takes the price, then puts the piece at the anchor into its room; with no anchor the money
    // is gone all the same.
    public void ExecutePlacement()
    {
        FurniturePlacement fp = furnPlacement;
        money -= fp.preset.cost;
        if (fp.anchorNode != null)
        {
            var loc = new FurnitureLocation { furniture = fp.preset, matKey = fp.materialKey, anchorNode = fp.anchorNode };
            var cluster = new FurnitureClusterLocation();
            cluster.clusterList.Add(loc);
            fp.anchorNode.room.furniture.Add(cluster);
            loc.SpawnObject();
        }
        furniturePlacementMode = false;
        furnPlacement = null;
    }
}

// The Room tab's entry for a piece of furniture; Place picks it up to move it.
public class DecorElementController : MonoBehaviour
{
    public FurnitureLocation worldFurnitureReference;

    public void OnPlaceButton()
    {
        FurnitureLocation loc = worldFurnitureReference;
        foreach (FurnitureClusterLocation cluster in loc.anchorNode.room.furniture) cluster.clusterList.Remove(loc);
        UnityEngine.Object.Destroy(loc.spawnedObject);
        PlayerApartmentController pac = PlayerApartmentController.Instance;
        pac.furnPlacement = new PlayerApartmentController.FurniturePlacement { preset = loc.furniture, materialKey = loc.matKey };
        pac.furniturePlacementMode = true;
    }
}

// The Room tab's entry for an item; Place picks it up to move it.
public class ApartmentItemElementController : MonoBehaviour
{
    public Interactable worldItemReference;

    public void OnPlaceButton()
    {
        Interactable it = worldItemReference;
        it.worldObjectRoomParent?.items.Remove(it);
        it.furnitureParent?.spawnedInteractables.Remove(it);
        UnityEngine.Object.Destroy(it.spawnedObject);
        PlayerApartmentController.Instance.itemPlacement = it;
    }
}

// A decor menu list: its entries, 10 a page, narrowed by the hidden classes and the search box.
public class PageBasedContent : MonoBehaviour
{
    public WindowContentController window;
    public int entries;
    public TMP_InputField searchInputField;
    readonly System.Collections.Generic.HashSet<int> hidden = new System.Collections.Generic.HashSet<int>();

    public int GetMaxPages() =>
        (Enumerable.Range(1, entries).Count(i => !hidden.Contains(i % 3) && $"{name} {i}".Contains(searchInputField.text)) + 9) / 10;

    // A preview, purchase, filter or search changes what the list holds, and it is rebuilt from
    // page 1.
    public void Refresh() => window.ReSpawnPagePips(true);

    protected void ToggleClass(int displayClass)
    {
        if (!hidden.Remove(displayClass)) hidden.Add(displayClass);
        Refresh();
    }

    protected void ClearSearch()
    {
        searchInputField.text = "";
        Refresh();
    }
}

public class FurnishingsController : PageBasedContent
{
    public string tabState = "shop";

    public void ToggleDisplayClass(int displayClass) => ToggleClass(displayClass);

    public void ClearSearchButton() => ClearSearch();
}

public class ApartmentItemsController : PageBasedContent
{
    public string tabState = "shop";

    public void ToggleDisplayClass(int displayClass) => ToggleClass(displayClass);

    public void ClearSearchButton() => ClearSearch();
}

public class DecorController : PageBasedContent
{
    public string decorType = "walls";

    public void ClearSearchButton() => ClearSearch();
}

public class WindowContentController : MonoBehaviour
{
    public PageBasedContent pageBasedContent;
    public int page = 1;

    public void SetPage(int newPage, bool respawn)
    {
        page = newPage;
        if (respawn) ReSpawnPagePips(false);
    }

    // The list's rebuild: back to page 1 when asked, and never past its last page.
    public void ReSpawnPagePips(bool resetPage)
    {
        if (resetPage) page = 1;
        page = Mathf.Clamp(page, 1, Math.Max(1, pageBasedContent.GetMaxPages()));
    }

    // The list opens on page 1 when the menu opens.
    public void OnEnable() => ReSpawnPagePips(true);
}
