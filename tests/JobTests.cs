/*
 * Loads the two plug-ins once, then drives the stub game's methods directly, or by reflection
 * where they are private, and checks the state the patches leave behind. The checks cover four
 * areas: recipes, piece-table entries and smelter or cooking conversions with a broken reference
 * chain are removed; lost drop prefabs are restored from ObjectDB.instance; nearby containers are
 * repaired too; and a throwing CraftFromContainers prefix is caught and logged. Every test that
 * needs the database builds its own with NewDb before acting, and players are spread far apart so
 * containers left by earlier tests stay out of reach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// Harmony patches, ObjectDB.instance, the scene and the console are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// Console output captured while the plug-ins load; only the first test reads it.
    /// </summary>
    private static readonly string loadLog;
    /// <summary>
    /// Grows by 1000 for each new player, so the first stands at x = 1000, the next at 2000, and no
    /// two share a spot during the run.
    /// </summary>
    private static float nextX;

    // The plug-ins are loaded once, as the example loads them.
    static JobTests()
    {
        loadLog = Log(() =>
        {
            var loader = new GameObject("Loader");
            loader.AddComponent<CraftFromContainers.BepInExPlugin>();
            loader.AddComponent<PelriZo.MelteNoFixesPlugin>();
        });
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter and returns what the action printed; the finally block
    /// puts the real writer back even when the action throws.
    /// </summary>
    private static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    // Calls a game method, private ones too, as the game would.
    private static void Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Array.ConvertAll(args, a => a.GetType()), null).Invoke(target, args);

    /// <summary>
    /// Each component gets its own fresh GameObject named after the component type.
    /// </summary>
    private static T New<T>() where T : Component, new() => new GameObject(typeof(T).Name).AddComponent<T>();

    /// <summary>
    /// The name in the shared data is what the name fallback matches on when the shared data itself
    /// is not the prefab's.
    /// </summary>
    private static ItemDrop Item(string name)
    {
        var item = New<ItemDrop>();
        item.m_itemData.m_shared.m_name = name;
        return item;
    }

    // Each user stands far from the others, so that no test sees another's containers.
    private static Player NewPlayer()
    {
        var player = New<Player>();
        player.transform.position = new Vector3(nextX += 1000f, 0f, 0f);
        return player;
    }

    /// <summary>
    /// Builds item data with the given shared data and no drop prefab and adds it straight into the
    /// inventory's list. If the shared data is the very instance held by a prefab's ItemDrop, the
    /// prefab can be found by that reference.
    /// </summary>
    private static ItemDrop.ItemData Lost(ItemDrop.ItemData.SharedData shared, Inventory inventory)
    {
        var item = new ItemDrop.ItemData { m_shared = shared };
        inventory.GetAllItems().Add(item);
        return item;
    }

    private static ObjectDB NewDb(params ItemDrop[] items)
    {
        var db = New<ObjectDB>();
        foreach (var item in items) db.m_items.Add(item.gameObject);
        return db;
    }

    [Fact]
    public void LoadAppliesEveryPatchAndGuardsCraftFromContainers()
    {
        Assert.Contains("Plugin loaded", loadLog);
        Assert.Contains("Successfully applied all stability patches!", loadLog);
        Assert.DoesNotContain("Error applying patches", loadLog);
        // Splitting on the marker yields one more piece than there are occurrences: five
        // finalizers give six pieces, so this expects exactly five.
        Assert.Equal(5, loadLog.Split("Attached safety finalizer to CraftFromContainers.BepInExPlugin+").Length - 1);
    }

    [Fact]
    public void ACraftFromContainersPrefixThatThrowsIsSwallowed()
    {
        // The database is empty, so nothing can restore this item's prefab, which is why it is
        // still null afterwards.
        NewDb();
        var user = NewPlayer();
        var item = Lost(new ItemDrop.ItemData.SharedData { m_name = "unknown" }, user.GetInventory());

        var log = Log(() => New<Smelter>().OnAddOre(user));

        Assert.Contains("Safely caught and suppressed exception in CraftFromContainers", log);
        Assert.Null(item.m_dropPrefab);
    }

    /// <summary>
    /// Of the five recipes, only the last has the full chain recipe → item → item data → shared
    /// data. Comparing against a one-element array checks both that the others are gone and that
    /// the same valid instance remains.
    /// </summary>
    private static void AssertOnlyValidRecipeStays(Func<List<Recipe>, List<Recipe>> run)
    {
        var noItemData = Item("noItemData");
        noItemData.m_itemData = null;
        var noShared = Item("noShared");
        noShared.m_itemData.m_shared = null;
        var valid = new Recipe { m_item = Item("valid") };
        var recipes = new List<Recipe> { null, new Recipe(), new Recipe { m_item = noItemData }, new Recipe { m_item = noShared }, valid };

        Assert.Equal(new[] { valid }, run(recipes));
    }

    [Fact]
    public void RecipesWithABrokenItemChainAreDropped()
    {
        var other = NewDb();
        var db = NewDb();
        AssertOnlyValidRecipeStays(recipes => { db.m_recipes = recipes; Call(db, "Awake"); return db.m_recipes; });
        AssertOnlyValidRecipeStays(recipes => { other.m_recipes = recipes; db.CopyOtherDB(other); return db.m_recipes; });
        // The database has to be ObjectDB.instance here, since the call is made on a player, not
        // on db.
        AssertOnlyValidRecipeStays(recipes => { db.m_recipes = recipes; Call(NewPlayer(), "UpdateKnownRecipesList"); return db.m_recipes; });
        // Returning the list that was passed in means the patch must filter that very list in
        // place.
        AssertOnlyValidRecipeStays(recipes => { New<InventoryGui>().UpdateRecipeList(recipes); return recipes; });
    }

    /// <summary>
    /// The table holds a null entry, an object with no Piece component, and one real piece; only
    /// the last may remain.
    /// </summary>
    private static void AssertOnlyPieceStays(Action<PieceTable> run)
    {
        var table = New<PieceTable>();
        var piece = New<Piece>().gameObject;
        table.m_pieces = new List<GameObject> { null, new GameObject("no piece"), piece };

        run(table);

        Assert.Equal(new[] { piece }, table.m_pieces);
    }

    [Fact]
    public void PieceTableEntriesWithoutAPieceAreDropped()
    {
        // A null player is passed, so the filtering must not depend on it.
        AssertOnlyPieceStays(table => table.UpdateAvailable(new HashSet<string>(), null, false, false));
        AssertOnlyPieceStays(table =>
        {
            var inventory = new Inventory();
            Lost(new ItemDrop.ItemData.SharedData { m_buildPieces = table }, inventory);
            // The list of tables is thrown away; the assertion inspects the table the item points
            // at.
            inventory.GetAllPieceTables(new List<PieceTable>());
        });
        AssertOnlyPieceStays(table =>
        {
            var user = NewPlayer();
            Lost(new ItemDrop.ItemData.SharedData { m_buildPieces = table }, user.GetInventory());
            Call(user, "UpdateKnownRecipesList");
        });
    }

    [Fact]
    public void BrokenConversionsAreDropped()
    {
        var user = NewPlayer();
        var broken = Item("broken");
        broken.m_itemData.m_shared = null;
        foreach (var method in new[] { "Awake", "OnAddOre", "OnHoverAddOre", "OnAddFuel", "OnHoverAddFuel" })
        {
            var smelter = New<Smelter>();
            var valid = new Smelter.ItemConversion { m_from = Item("ore") };
            smelter.m_conversion = new List<Smelter.ItemConversion> { null, new Smelter.ItemConversion { m_from = broken }, valid };
            // Awake takes no arguments, while each interaction method takes the user.
            Call(smelter, method, method == "Awake" ? new object[0] : new object[] { user });
            Assert.Equal(new[] { valid }, smelter.m_conversion);
        }
        foreach (var method in new[] { "Awake", "OnAddFuelSwitch", "FindCookableItem" })
        {
            var station = New<CookingStation>();
            var valid = new CookingStation.ItemConversion { m_from = Item("meat") };
            station.m_conversion = new List<CookingStation.ItemConversion> { null, new CookingStation.ItemConversion { m_from = broken }, valid };
            Call(station, method, method == "Awake" ? new object[0] : method == "FindCookableItem" ? new object[] { new Inventory() } : new object[] { user });
            Assert.Equal(new[] { valid }, station.m_conversion);
        }
    }

    /// <summary>
    /// Only the child collider is placed at the given distance along x from the user; the
    /// container's own transform is not moved, so being in range depends on the collider's
    /// position.
    /// </summary>
    private static Container ContainerNear(Player user, float distance)
    {
        var container = New<Container>();
        var collider = New<Collider>();
        collider.transform.parent = container.transform;
        collider.transform.position = new Vector3(user.transform.position.x + distance, 0f, 0f);
        return container;
    }

    [Fact]
    public void LostDropPrefabsAreRestored()
    {
        var sword = Item("sword");
        NewDb(sword);
        var smelter = New<Smelter>();
        var station = New<CookingStation>();
        foreach (var (target, method) in new (Component, string)[] { (smelter, "OnAddOre"), (smelter, "OnHoverAddOre"),
            (smelter, "OnAddFuel"), (smelter, "OnHoverAddFuel"), (station, "OnAddFuelSwitch"), (New<Fireplace>(), "Interact") })
        {
            // A new player for every entry point, 1000 units from the last, so the previous
            // iteration's container is far out of range.
            var user = NewPlayer();
            var carried = Lost(sword.m_itemData.m_shared, user.GetInventory());
            var stored = Lost(sword.m_itemData.m_shared, ContainerNear(user, 10f).GetInventory());
            // The plug-in's prefix runs first, so CraftFromContainers finds every prefab in place.
            Assert.DoesNotContain("Safely caught", Log(() => Call(target, method, user)));
            Assert.Same(sword.gameObject, carried.m_dropPrefab);
            Assert.Same(sword.gameObject, stored.m_dropPrefab);
        }
        // These entry points see only an inventory and no user, so only the items in that
        // inventory can be restored.
        foreach (var call in new Action<Inventory>[] { station.FindCookableItem, i => i.Load(new ZPackage()), i => i.Load(new ZPackage(), false) })
        {
            var inventory = new Inventory();
            var item = Lost(sword.m_itemData.m_shared, inventory);
            call(inventory);
            Assert.Same(sword.gameObject, item.m_dropPrefab);
        }
    }

    [Fact]
    public void OnlyContainersWithin25UnitsAreRepaired()
    {
        // 24 and 26 fall on either side of the 25-unit limit; a container at exactly 25 is not
        // tested.
        var sword = Item("sword");
        NewDb(sword);
        var user = NewPlayer();
        var near = Lost(sword.m_itemData.m_shared, ContainerNear(user, 24f).GetInventory());
        var far = Lost(sword.m_itemData.m_shared, ContainerNear(user, 26f).GetInventory());

        New<Smelter>().OnAddOre(user);

        Assert.Same(sword.gameObject, near.m_dropPrefab);
        Assert.Null(far.m_dropPrefab);
    }

    [Fact]
    public void TheNameFallbackRepairsAndNothingElseChanges()
    {
        var sword = Item("sword");
        // A prefab with an empty name sits next to the sword, and the nameless lost item must not
        // be matched to it.
        NewDb(Item(""), sword);
        var inventory = new Inventory();
        // A new SharedData only shares the name "sword", so it can only be matched through the
        // name fallback.
        var byName = Lost(new ItemDrop.ItemData.SharedData { m_name = "sword" }, inventory);
        var nameless = Lost(new ItemDrop.ItemData.SharedData(), inventory);
        var kept = Lost(sword.m_itemData.m_shared, inventory);
        var own = new GameObject("own prefab");
        // An item that already has a drop prefab must keep it rather than get the database's.
        kept.m_dropPrefab = own;

        inventory.Load(new ZPackage());

        Assert.Same(sword.gameObject, byName.m_dropPrefab);
        Assert.Null(nameless.m_dropPrefab);
        Assert.Same(own, kept.m_dropPrefab);
    }

    [Fact]
    public void WithoutObjectDBNothingIsRepaired()
    {
        var sword = Item("sword");
        NewDb(sword);
        // The sword still sits in a live database, but it is no longer ObjectDB.instance, so the
        // item stays unrepaired.
        ObjectDB.instance = null;
        var inventory = new Inventory();
        var item = Lost(sword.m_itemData.m_shared, inventory);

        inventory.Load(new ZPackage());

        Assert.Null(item.m_dropPrefab);
    }
}
