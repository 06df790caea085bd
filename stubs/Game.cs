// Stand-in for the game's classes that the plug-in patches and reads. The patched methods hold
// no game logic: what a job does is the state that the patches leave. Not the game itself.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Game types kept to plain fields and lists: each item's data links to shared data and a drop
/// prefab, ObjectDB and the inventories hold these in lists, and the methods that are patched have
/// empty bodies, so only the patches act on that state.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

public class Recipe
{
    public ItemDrop m_item;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    // The item prefab whose ItemDrop holds this very shared data.
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
    {
        foreach (var item in m_items)
        {
            if (item != null && item.GetComponent<ItemDrop>()?.m_itemData?.m_shared == shared) return item;
        }
        return null;
    }
}

public class ZPackage { }

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_buildPieces != null) tables.Add(item.m_shared.m_buildPieces);
        }
    }

    /// <summary>
    /// This stub loads no items, unlike the game, whose Load reads the inventory's items from the
    /// package.
    /// </summary>
    public void Load(ZPackage pkg) { }

    public void Load(ZPackage pkg, bool skipMissing) { }
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    private void UpdateKnownRecipesList() { }
}

public class Piece : MonoBehaviour { }

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    public void UpdateAvailable(HashSet<string> knownRecipes, Player player, bool hideUnavailable, bool noPlacementCost) { }
}

public class InventoryGui : MonoBehaviour
{
    public void UpdateRecipeList(List<Recipe> recipes) { }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    private void Awake() { }

    public void OnAddOre(Humanoid user) { }

    public void OnHoverAddOre(Humanoid user) { }

    public void OnAddFuel(Humanoid user) { }

    public void OnHoverAddFuel(Humanoid user) { }
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    private void Awake() { }

    public void OnAddFuelSwitch(Humanoid user) { }

    public void FindCookableItem(Inventory inventory) { }
}

public class Fireplace : MonoBehaviour
{
    public void Interact(Humanoid user) { }
}
