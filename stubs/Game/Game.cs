/*
 * Stand-in for the game's classes that the plug-in uses (global namespace): ships, pieces,
 * players and their equipment visuals, items, network views and IDs, the world, the prefab list,
 * the camera, and the chat, console, text prompt, menu, inventory and minimap states that the host
 * can set. The game can't run here; this plain stand-in lets the plug-in's code run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    /// <summary>The engine calls it when the component is added; the plug-in patches it.</summary>
    private void Awake() { }
}

public class Piece : MonoBehaviour
{
    /// <summary>The engine calls it when the component is added; the plug-in patches it.</summary>
    private void Awake() { }
}

public class WearNTear : MonoBehaviour { public GameObject[] m_fragmentRoots; }

public class Humanoid : MonoBehaviour
{
    private ItemDrop.ItemData m_shoulderItem;
    /// <summary>Wears a shoulder item, or none with null, and has its visual attached.</summary>
    public void EquipItem(ItemDrop.ItemData item) { m_shoulderItem = item; GetComponent<VisEquipment>().SetShoulderItem(item == null ? null : item.m_dropPrefab.name); }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public bool m_dead;
    public long GetPlayerID() => m_playerID;
    public bool IsDead() => m_dead;
    public VisEquipment GetVisEquipment() => GetComponent<VisEquipment>();
}

public class VisEquipment : MonoBehaviour
{
    private List<GameObject> m_shoulderItemInstances;
    private int m_currentShoulderItemHash;
    /// <summary>Drops the old visual, then attaches the item's, found by name in ZNetScene's prefabs.</summary>
    public void SetShoulderItem(string name)
    {
        if (m_shoulderItemInstances != null) foreach (var instance in m_shoulderItemInstances) Object.Destroy(instance);
        m_currentShoulderItemHash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        m_shoulderItemInstances = m_currentShoulderItemHash == 0 ? null : AttachArmor(m_currentShoulderItemHash);
    }
    /// <summary>Builds the item's visual under this object: a copy of each skinned renderer of its prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<GameObject> AttachArmor(int itemHash)
    {
        var prefab = ZNetScene.instance.m_prefabs.First(x => x.name.GetStableHashCode() == itemHash);
        var root = new GameObject(prefab.name); root.transform.parent = transform;
        foreach (var source in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var part = new GameObject(source.name); part.transform.parent = root.transform;
            var renderer = part.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh = source.sharedMesh; renderer.sharedMaterials = source.sharedMaterials;
        }
        return new List<GameObject> { root };
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public enum ItemType { None, Shoulder }
        public class SharedData { public ItemType m_itemType; }
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str) { unchecked { var hash = 5381; foreach (var c in str) hash = hash * 33 ^ c; return hash; } }
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object other) => other is ZDOID id && this == id;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO { public ZDOID m_uid; }

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class World { public long m_uid; }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world;
    private void Awake() { instance = this; }
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world == null ? 0 : m_world.m_uid;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() { instance = this; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() { instance = this; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() { instance = this; }
    public bool HasFocus() => m_focused;
}

public static class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class InventoryGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Minimap { public static bool m_inTextInput; public static bool InTextInput() => m_inTextInput; }
