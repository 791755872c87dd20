/*
 * Builds one scripted apartment: two rooms, furniture and items spawned from hand-made presets and
 * prefabs, two shop entries, and a hidden decor menu with three paged lists. Build is the only way
 * in. The constructor sets the game's singletons and rooms first, then spawns and paints
 * everything, then builds the menu, and each new apartment destroys the objects of the one before.
 * Do reads one text command and hands it to Act, which drives input, the placement controller, the
 * Material window or the lists; Do then always runs one engine frame. Show prints the rooms, saved
 * keys, what the renderers show, the window, the placement state and the list pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

// A small apartment of the game, as it was saved, and the player's actions on it: what the game
// and its loader would do, played by the host.
public class Apartment
{
    /// <summary>
    /// The apartment built last. The next constructor destroys its objects, which takes their
    /// behaviours out of the engine's update list.
    /// </summary>
    static Apartment current;

    public readonly PlayerApartmentController Pac;
    public readonly NewRoom LivingRoom, Hallway;
    readonly NewRoom[] rooms;
    readonly Dictionary<string, (FurniturePreset preset, Toolbox.MaterialKey key)> shop = new Dictionary<string, (FurniturePreset, Toolbox.MaterialKey)>();
    readonly Dictionary<string, WindowContentController> lists = new Dictionary<string, WindowContentController>();
    readonly GameObject menu, roomTab;

    /// <summary>
    /// Grey fills all four colour slots of every prefab material, so Show prints (0.5 0.5 0.5) for
    /// any slot that was never painted. Unset has alpha 0, which Show prints as "-", and it is used
    /// for key slots that have no colour.
    /// </summary>
    static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f), Unset = new Color(0f, 0f, 0f, 0f);

    Apartment()
    {
        // A fresh apartment takes the place of the one before.
        if (current != null)
        {
            // Destroying these objects removes their behaviours from the frame loop, so the old
            // controller, window and lists stop updating.
            UnityEngine.Object.Destroy(current.Pac.materialKeyWindow?.gameObject);
            UnityEngine.Object.Destroy(current.Pac.gameObject);
            UnityEngine.Object.Destroy(current.menu);
        }
        current = this;

        // Both singletons are replaced before any furniture spawns, because Paint below goes
        // through MaterialsController.Instance.
        MaterialsController.Instance = new MaterialsController();
        Pac = new GameObject("Apartment").AddComponent<PlayerApartmentController>();
        PlayerApartmentController.Instance = Pac;
        // This covers either shop entry, which cost 50 and 300.
        Pac.money = 1000;

        // The "room" command matches names in full, so "room Living room" selects this room. Every
        // node in these rooms is a floor node except "wall".
        LivingRoom = Room("Living room", "floor1", "floor2", "floor3", "floor4", "wall");
        Hallway = Room("Hallway", "hall");
        rooms = new[] { LivingRoom, Hallway };
        Pac.furnPlacementRoom = LivingRoom;

        var fabric = new MaterialGroupPreset { name = "Fabric" };
        // Slot 3 is Unset to match the armchair's preset, which has its third channel off and
        // whose Seat map marks only swatches 1 and 2.
        var armchairKey = Key(new Color(0.9f, 0.9f, 0.8f), new Color(0.8f, 0.1f, 0.1f), new Color(0.1f, 0.1f, 0.6f), Unset);
        armchairKey.baseMaterial = fabric;
        FurnitureLocation armchair = Furniture(LivingRoom, "floor1", Preset("Armchair", "2x2", 0, true, true, false,
            Prefab("Armchair", ("Seat", Map(true, true, false)), ("Legs", null))), armchairKey);
        armchair.furniture.shareColours = FurniturePreset.ShareColours.share;
        // The cushion has no key of its own. Because shareColoursWithFurniture is set, the paint
        // loop below gives it the armchair's key.
        Item(LivingRoom, armchair, ItemPreset("Cushion", Prefab("Cushion", ("Pillow", Map(true, false, false)))), null)
            .preset.shareColoursWithFurniture = true;
        Furniture(LivingRoom, "floor2", Preset("Bookshelf", "2x1", 0, true, false, false,
            Prefab("Bookshelf", ("Shelves", Map(true, false, true)))), null);
        // With a null key, Paint leaves the basket grey. Only its preset's first colour is marked
        // custom.
        Item(LivingRoom, null, ItemPreset("Basket", Prefab("Basket", ("Wicker", null))), null)
            .preset.customColour1 = InteractablePreset.InteractableColourSetting.custom;
        Item(LivingRoom, null, ItemPreset("Vase", Prefab("Vase", ("Glaze", Map(false, true, false)))),
            Key(new Color(0.2f, 0.6f, 0.2f), Unset, new Color(0.9f, 0.8f, 0.1f), Unset));
        // All three channels are off, so Preset adds no variation for the lamp.
        Furniture(Hallway, "hall", Preset("Lamp", "1x1", 0, false, false, false, Prefab("Lamp", ("Shade", null))), null);
        Item(Hallway, null, ItemPreset("Coat hook", Prefab("Coat hook", ("Hook", null))), null);

        // Each shop entry pairs a preset with the key the window opens with. The "shop" command
        // passes a copy, so the window never receives this stored object.
        shop["Wall basket"] = (Preset("Wall basket", "1x1", 50, true, false, false, Prefab("Wall basket", ("Wicker", null))),
            Key(new Color(0.7f, 0.6f, 0.4f), new Color(0.6f, 0.4f, 0.2f), Unset, Unset));
        shop["Sofa"] = (Preset("Sofa", "2x1", 300, true, true, true, Prefab("Sofa", ("Cushions", Map(true, false, true)))),
            Key(Color.white, new Color(0.3f, 0.3f, 0.7f), new Color(0.7f, 0.7f, 0.3f), Unset));

        // The saved colours as the game showed them before any respawn; items that share their
        // furniture's colours show those.
        foreach (FurnitureLocation loc in Locations())
        {
            // Furniture with a null key, such as the bookshelf and the lamp, keeps the prefab's
            // grey.
            Paint(loc.meshes, loc.matKey);
            // An item's own key wins. Without one, the item takes its furniture's key only when
            // its preset shares colours; otherwise it stays grey.
            foreach (Interactable it in loc.spawnedInteractables)
                Paint(it.controller.meshes, it.mk ?? (it.preset.shareColoursWithFurniture ? loc.matKey : null));
        }
        foreach (NewRoom room in rooms)
            foreach (Interactable it in room.items) Paint(it.controller.meshes, it.mk);

        // The menu is built inactive, so the engine skips its lists' Update until "menu open".
        // That command's SetActive(true) also calls the lists' OnEnable.
        menu = new GameObject("Decor menu");
        roomTab = new GameObject("Room tab");
        roomTab.transform.parent = menu.transform;
        AddList<FurnishingsController>("furnishings");
        AddList<ApartmentItemsController>("items");
        AddList<DecorController>("walls");
        menu.SetActive(false);
    }

    public static Apartment Build() => new Apartment();

    static NewRoom Room(string name, params string[] nodes)
    {
        var room = new NewRoom { name = name };
        foreach (string node in nodes)
            room.nodes.Add(new NewNode { name = node, room = room, floor = node != "wall" });
        return room;
    }

    static Toolbox.MaterialKey Key(Color main, Color c1, Color c2, Color c3) =>
        new Toolbox.MaterialKey { mainColour = main, colour1 = c1, colour2 = c2, colour3 = c3 };

    // A map painting swatches 1, 2 and 3 in red, green and blue.
    static Texture2D Map(bool c1, bool c2, bool c3)
    {
        // Pixel i carries swatch i+1. For example, Map(true, true, false) gives (1,0,0), (0,1,0)
        // and (0,0,0), so swatches 1 and 2 are marked and swatch 3 is not.
        var map = new Texture2D(3, 1) { name = "colour map" };
        map.SetPixels(new[] { new Color(c1 ? 1f : 0f, 0f, 0f), new Color(0f, c2 ? 1f : 0f, 0f), new Color(0f, 0f, c3 ? 1f : 0f) });
        return map;
    }

    static GameObject Prefab(string name, params (string part, Texture2D map)[] parts)
    {
        // The root has one child per part, and each child has a MeshRenderer with its own
        // Material. Show later reads exactly these direct children.
        var root = new GameObject(name);
        foreach (var (part, map) in parts)
        {
            var child = new GameObject(part);
            child.transform.parent = root.transform;
            var m = new Material { name = part };
            // _ColourMap is set only when a map is given, as for the armchair's Seat but not its
            // Legs.
            foreach (string prop in new[] { "_BaseColor", "_Color1", "_Color2", "_Color3" }) m.SetColor(prop, Grey);
            if (map != null) m.SetTexture("_ColourMap", map);
            child.AddComponent<MeshRenderer>().sharedMaterial = m;
        }
        return root;
    }

    static FurniturePreset Preset(string name, string size, int cost, bool c1, bool c2, bool c3, GameObject prefab)
    {
        var preset = new FurniturePreset { name = name, cost = cost, prefab = prefab };
        // The size string becomes the preset's only class, such as "2x2".
        preset.classes.Add(new FurnitureClass { name = size });
        MaterialGroupPreset.MaterialColour Use(bool used) => used ? MaterialGroupPreset.MaterialColour.custom : MaterialGroupPreset.MaterialColour.none;
        // A variation is added only when some channel is used, and each flag becomes custom or
        // none. So the Sofa (true, true, true) gets three custom channels and the Lamp gets no
        // variation at all.
        if (c1 || c2 || c3)
            preset.variations.Add(new MaterialGroupPreset.MaterialVariation { colour1 = Use(c1), colour2 = Use(c2), colour3 = Use(c3) });
        return preset;
    }

    static InteractablePreset ItemPreset(string name, GameObject prefab) => new InteractablePreset { name = name, prefab = prefab };

    static FurnitureLocation Furniture(NewRoom room, string node, FurniturePreset preset, Toolbox.MaterialKey key)
    {
        // Every piece goes in its own one-entry cluster. The anchor comes from Node and is null if
        // the room has no node of that name.
        var loc = new FurnitureLocation { furniture = preset, matKey = key, anchorNode = Node(room, node) };
        var cluster = new FurnitureClusterLocation();
        cluster.clusterList.Add(loc);
        room.furniture.Add(cluster);
        // Spawning happens only after the location is in its room, with its preset and key already
        // set.
        loc.SpawnObject();
        return loc;
    }

    static Interactable Item(NewRoom room, FurnitureLocation on, InteractablePreset preset, Toolbox.MaterialKey key)
    {
        // An item given furniture goes into that furniture's spawnedInteractables; otherwise it
        // goes into the room's items. worldObjectRoomParent is what Place checks.
        var it = new Interactable { preset = preset, mk = key, furnitureParent = on, worldObjectRoomParent = room };
        if (on != null) on.spawnedInteractables.Add(it);
        else room.items.Add(it);
        it.SpawnObject();
        return it;
    }

    static void Paint(Il2Cpp.List<MeshRenderer> meshes, Toolbox.MaterialKey key)
    {
        // A null key leaves the renderers as the prefab made them.
        if (key == null) return;
        foreach (MeshRenderer r in meshes) MaterialsController.Instance.ApplyMaterialKey(r, key);
    }

    /// <summary>
    /// Returns the first node with exactly that name, or null if there is none.
    /// </summary>
    static NewNode Node(NewRoom room, string name) => room.nodes.FirstOrDefault(n => n.name == name);

    void AddList<T>(string name) where T : PageBasedContent
    {
        var go = new GameObject(name);
        go.transform.parent = menu.transform;
        T content = go.AddComponent<T>();
        // Each list claims 47 entries. The page count that Show prints comes from GetMaxPages.
        content.entries = 47;
        // The search field sits on the list's own object, and content and window point at each
        // other. "page" goes through the window, and "search" goes through the content.
        content.searchInputField = go.AddComponent<TMP_InputField>();
        WindowContentController window = go.AddComponent<WindowContentController>();
        window.pageBasedContent = content;
        content.window = window;
        lists[name] = window;
    }

    IEnumerable<FurnitureLocation> Locations(NewRoom room) =>
        room.furniture.SelectMany(c => c.clusterList);

    IEnumerable<FurnitureLocation> Locations() => rooms.SelectMany(Locations);

    public FurnitureLocation Furniture(string name) =>
        Locations().FirstOrDefault(l => l.furniture.name == name);

    /// <summary>
    /// Each room's loose items come before the items on its furniture, and rooms are searched in
    /// order. The first name match wins, whatever the placement room is.
    /// </summary>
    public Interactable Item(string name) =>
        rooms.SelectMany(r => r.items.Concat(Locations(r).SelectMany(l => l.spawnedInteractables)))
             .FirstOrDefault(it => it.preset.name == name);

    /// <summary>
    /// Returns null unless the controller has a window and that window is active in the hierarchy.
    /// The MaterialKeyController is searched for among inactive children too.
    /// </summary>
    public MaterialKeyController Window =>
        Pac.materialKeyWindow != null && Pac.materialKeyWindow.gameObject.activeInHierarchy
            ? Pac.materialKeyWindow.GetComponentInChildren<MaterialKeyController>(true) : null;

    public WindowContentController List(string name) => lists.TryGetValue(name, out var w) ? w : null;

    // One action of the player, then a frame.
    public void Do(string line)
    {
        // Runs of spaces count as one. An empty line leaves no words, so words[0] throws and the
        // line is reported as unreadable.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only parse and index errors are caught, such as "dirt x" or "colour 1 0.5" with values
        // missing. Any other exception goes on to the caller.
        try { Act(words, line); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine($"can't read: {line}"); }
        // The frame runs even after an unknown or unreadable command.
        Engine.RunFrame();
    }

    void Act(string[] words, string line)
    {
        // rest joins the words again from an index, so names with spaces such as "Coat hook"
        // survive the split. number parses with the invariant culture, so "0.5" reads the same in
        // any locale.
        string rest(int from) => string.Join(" ", words.Skip(from));
        float number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);

        switch (words[0])
        {
            case "hold": case "release": case "press":
                // This Enum.TryParse overload is case-sensitive, so "LeftShift" works and
                // "leftshift" does not. A held key stays down until "release"; a pressed key lasts
                // one frame.
                if (!Enum.TryParse(rest(1), out KeyCode key)) { Console.WriteLine($"no key named {rest(1)}"); break; }
                if (words[0] == "hold") Input.Hold(key);
                else if (words[0] == "release") Input.Release(key);
                else Input.Press(key);
                break;
            case "click": Input.Click(); break;
            case "room":
                NewRoom room = rooms.FirstOrDefault(r => r.name == rest(1));
                if (room == null) Console.WriteLine($"no room named {rest(1)}");
                else Pac.furnPlacementRoom = room;
                break;
            case "place": Place(rest(1)); break;
            case "shop":
                if (!shop.TryGetValue(rest(1), out var entry)) { Console.WriteLine($"the shop has no {rest(1)}"); break; }
                // Opens the window on the shop preset with a fresh copy of the stored key and null
                // as the last argument.
                Pac.OpenOrUpdateMaterialWindow(entry.preset, Key(entry.key.mainColour, entry.key.colour1, entry.key.colour2, entry.key.colour3), null);
                break;
            case "cursor":
                // Nodes are looked up in the current placement room only, so "cursor hall" works
                // only after "room Hallway".
                NewNode node = Node(Pac.furnPlacementRoom, rest(1));
                if (node == null) Console.WriteLine($"{Pac.furnPlacementRoom.name} has no node {rest(1)}");
                else Pac.placementNode = node;
                break;
            case "colour": case "dirt": case "apply": case "cancel": case "close":
                MaterialKeyController kc = Window;
                // Every window command needs an open window. "close" only deactivates the window's
                // object, after which Window returns null and these commands report the window
                // closed.
                if (kc == null) { Console.WriteLine("the Material window isn't open"); break; }
                // The swatch index is truncated to an int and the colour gets alpha 1. For
                // example, "colour 2 0.1 0.2 0.3" passes 2 and (0.1, 0.2, 0.3).
                if (words[0] == "colour") kc.OnNewColourSelect((int)number(1), new Color(number(2), number(3), number(4)));
                else if (words[0] == "dirt") kc.OnGrubUpdate(number(1));
                else if (words[0] == "apply") kc.PlacementButton();
                else if (words[0] == "cancel") kc.CancelButton();
                else Pac.materialKeyWindow.gameObject.SetActive(false);
                break;
            // Any word other than "open", or no word at all, closes the menu.
            case "menu": menu.SetActive(rest(1) == "open"); break;
            case "page": case "preview": case "filter": case "search": case "clear":
                // words[1] names the list. When it is missing, the name is "", which no list has.
                WindowContentController list = List(words.Length > 1 ? words[1] : "");
                if (list == null) { Console.WriteLine($"no list named {(words.Length > 1 ? words[1] : "")}"); break; }
                PageBasedContent content = list.pageBasedContent;
                // "page items 2" passes 2 to SetPage, and "search items lamp shade" puts "lamp
                // shade" in the field and refreshes. DecorController has no filter, so "filter
                // walls" ends in the last message.
                if (words[0] == "page") list.SetPage((int)number(2), true);
                else if (words[0] == "preview") content.Refresh();
                else if (words[0] == "search") { content.searchInputField.text = rest(2); content.Refresh(); }
                else if (content is FurnishingsController f) { if (words[0] == "filter") f.ToggleDisplayClass(0); else f.ClearSearchButton(); }
                else if (content is ApartmentItemsController i) { if (words[0] == "filter") i.ToggleDisplayClass(0); else i.ClearSearchButton(); }
                else if (words[0] == "clear") ((DecorController)content).ClearSearchButton();
                else Console.WriteLine($"{words[1]} has no filter");
                break;
            case "reload":
                // ToList collects the locations before any respawn, so SpawnObject runs over a
                // fixed list. Items on furniture are not respawned by these loops; only each
                // room's loose items are.
                foreach (FurnitureLocation loc in Locations().ToList()) loc.SpawnObject();
                foreach (NewRoom r in rooms)
                    foreach (Interactable it in r.items) it.SpawnObject();
                break;
            case "frames":
                // This loop runs one frame fewer than asked because Do runs one more. For example,
                // "frames 5" runs 4 here plus 1 in Do. A count of 0, 1 or less runs only Do's
                // frame.
                for (int n = (int)number(1); n > 1; n--) Engine.RunFrame();
                break;
            case "show": Show(); break;
            default: Console.WriteLine($"unknown action: {line}"); break;
        }
    }

    // Place in the Room tab, for a piece of furniture or an item of the room being decorated.
    void Place(string name)
    {
        // Furniture is searched only in the placement room, but items are searched in every room
        // and then checked against it. If a name matches both, the furniture wins. Each placement
        // adds another element component to the Room tab.
        NewRoom room = Pac.furnPlacementRoom;
        FurnitureLocation loc = Locations(room).FirstOrDefault(l => l.furniture.name == name);
        Interactable it = Item(name);
        if (loc != null)
        {
            var element = roomTab.AddComponent<DecorElementController>();
            element.worldFurnitureReference = loc;
            element.OnPlaceButton();
        }
        else if (it != null && it.worldObjectRoomParent == room)
        {
            var element = roomTab.AddComponent<ApartmentItemElementController>();
            element.worldItemReference = it;
            element.OnPlaceButton();
        }
        else Console.WriteLine($"{room.name} has no {name}");
    }

    /// <summary>
    /// Alpha of 0 or less prints "-". Any other colour prints r, g and b with up to two decimals,
    /// so (0.9, 0.9, 0.8) prints "(0.9 0.9 0.8)".
    /// </summary>
    static string Show(Color c) =>
        c.a <= 0f ? "-" : string.Format(CultureInfo.InvariantCulture, "({0:0.##} {1:0.##} {2:0.##})", c.r, c.g, c.b);

    static string Show(Toolbox.MaterialKey k) =>
        k == null ? "none" : $"main {Show(k.mainColour)}, 1 {Show(k.colour1)}, 2 {Show(k.colour2)}, 3 {Show(k.colour3)}, " +
                             $"dirt {k.grubiness}, material {k.baseMaterial?.name ?? "-"}";

    static void Show(string indent, GameObject shown)
    {
        // Only renderers directly under the shown object are listed, inactive ones included. For
        // these prefabs, that means the parts.
        foreach (MeshRenderer r in shown.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (r.transform.parent != shown.transform) continue;
            Material m = r.sharedMaterial;
            Console.WriteLine($"{indent}{r.name} shows: " + string.Join(", ",
                new[] { "_BaseColor", "_Color1", "_Color2", "_Color3" }.Select(p => $"{p} {Show(m.GetColor(p))}")));
        }
    }

    void Show()
    {
        foreach (NewRoom room in rooms)
        {
            // decorEdit is only printed here; nothing in this class sets it.
            Console.WriteLine($"{room.name}{(room.decorEdit ? " (edited)" : "")}");
            foreach (FurnitureLocation loc in Locations(room))
            {
                Console.WriteLine($"  {loc.furniture.name} at {loc.anchorNode.name}, saved: {Show(loc.matKey)}");
                Show("    ", loc.spawnedObject);
                foreach (Interactable it in loc.spawnedInteractables)
                {
                    Console.WriteLine($"    {it.preset.name} on it, saved: {Show(it.mk)}");
                    Show("      ", it.spawnedObject);
                }
            }
            foreach (Interactable it in room.items)
            {
                Console.WriteLine($"  {it.preset.name}, saved: {Show(it.mk)}");
                Show("    ", it.spawnedObject);
            }
        }

        MaterialKeyController kc = Window;
        if (kc == null) Console.WriteLine("window: closed");
        else
        {
            // Only swatches whose button object is itself active are listed.
            var swatches = new[] { ("main", kc.mainColourButton), ("1", kc.colour1Button), ("2", kc.colour2Button), ("3", kc.colour3Button) }
                .Where(s => s.Item2.gameObject.activeSelf).Select(s => $"{s.Item1} {Show(s.Item2.colour)}");
            Console.WriteLine($"window: open, label \"{kc.placementButton.GetComponentInChildren<TMP_Text>(true).text}\", " +
                              $"swatches: {string.Join(", ", swatches)}, dirt {kc.matKey.grubiness}");
        }

        PlayerApartmentController.FurniturePlacement fp = Pac.furnPlacement;
        // Furniture placement takes precedence over a carried item. The node prints as "nothing"
        // when none is set.
        string placing = Pac.furniturePlacementMode && fp != null
            ? $"placing {fp.preset.name} over {Pac.placementNode?.name ?? "nothing"}"
            : Pac.itemPlacement != null ? $"carrying {Pac.itemPlacement.preset.name}" : "not placing";
        Console.WriteLine($"placement: {placing}, money {Pac.money}");
        Console.WriteLine("lists: " + string.Join(", ", lists.Select(l => $"{l.Key} page {l.Value.page} of {l.Value.pageBasedContent.GetMaxPages()}")));
    }
}
