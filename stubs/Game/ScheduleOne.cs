// Stand-in for the game's own classes (Il2CppScheduleOne.*) that the mod calls: properties and
// businesses, their equipment, workers and laundering, cars, NPCs, the player, notifications, the
// item registry and the networked variables. StandIn.Game builds them from a save's world.json.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne
{
    public static class Registry
    {
        internal static readonly Dictionary<string, ItemDefinition> Items = new Dictionary<string, ItemDefinition>();
        public static T GetItem<T>(string id) where T : ItemDefinition => Items.TryGetValue(id, out var d) ? d as T : null;
    }

    public static class GameInput { public static bool IsTyping; }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;
        protected Singleton() { _instance = this as T; }
        /// <summary>The live instance; null once it is destroyed.</summary>
        public static T Instance => (UnityEngine.Object)_instance == null ? null : _instance;
    }
    public class PlayerSingleton<T> : Singleton<T> where T : MonoBehaviour { }
    public class NetworkSingleton<T> : Singleton<T> where T : MonoBehaviour { }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public Sprite Icon;
    }
    public class StorableItemDefinition : ItemDefinition { public float BasePurchasePrice; }
    public class ItemInstance : Il2CppSystem.Object { public ItemDefinition Definition; }
    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance;
        public int Quantity;
    }
    public interface IItemSlotOwner { Il2CppGeneric.List<ItemSlot> ItemSlots { get; } }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour, IItemSlotOwner
    {
        public Il2CppGeneric.List<ItemSlot> ItemSlots { get; } = new Il2CppGeneric.List<ItemSlot>();
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public float _cullingRange = 60f;
        public float _visibilityRangeSqr = 60f * 60f;
        public Animation.AvatarAnimation Animation;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        public Vector3 Motion { get; private set; }
        public float Direction { get; private set; }
        public float Strafe { get; private set; }
        public void SetMotion(Vector3 motion, bool lerp) => Motion = motion;
        public void SetDirection(float d) => Direction = d;
        public void SetStrafe(float s) => Strafe = s;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID;
        public NPCMovement Movement;
        public AvatarFramework.Avatar Avatar;
    }

    public static class NPCManager
    {
        public static readonly Il2CppGeneric.List<NPC> NPCRegistry = new Il2CppGeneric.List<NPC>();
    }

    // Harmony patches these, so none of them may be inlined.
    public class NPCMovement : MonoBehaviour
    {
        public UnityEngine.AI.NavMeshAgent Agent;
        public Vector3 Velocity { [MethodImpl(MethodImplOptions.NoInlining)] get => Agent.velocity; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Warp(Vector3 position) => transform.position = position;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Warp_Client(Vector3 position) => transform.position = position;
        /// <summary>A position is valid on the ground, not fallen below it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsNPCPositionValid(Vector3 position) => position.y > -10f;
    }

    public class NPCAnimation : MonoBehaviour
    {
        public NPC npc;
        /// <summary>Drives the avatar from the navigation agent's velocity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMovementAnimation()
        {
            var v = npc.Movement.Agent.velocity;
            var a = npc.Avatar.Animation;
            a.SetMotion(v, true); a.SetDirection(v.x); a.SetStrafe(v.z);
        }
    }
}

namespace UnityEngine.AI
{
    /// <summary>
    /// Here velocity is a plain field that changes only when code sets it, whereas Unity's
    /// NavMeshAgent computes it while the agent follows its path.
    /// </summary>
    public class NavMeshAgent : Behaviour { public Vector3 velocity; }
}

namespace Il2CppScheduleOne.Employees
{
    public class Employee : NPCs.NPC
    {
        internal Property.Property Home;
        public void SendFire() => Fire();
        /// <summary>The worker leaves the place and the world.</summary>
        public void Fire()
        {
            Home?.Employees.Remove(this);
            NPCs.NPCManager.NPCRegistry.Remove(this);
            Destroy(gameObject);
        }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        internal Property.Property Home;
        public ItemInstance ItemInstance;
        public bool IsDestroyed { get; private set; }
        /// <summary>Removes the piece from its place and the world.</summary>
        public void Destroy()
        {
            IsDestroyed = true;
            Home?.BuildableItems.Remove(this);
            Destroy(gameObject);
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public class POI : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static readonly Il2CppGeneric.List<Property> Properties = new Il2CppGeneric.List<Property>();
        public static readonly Il2CppGeneric.List<Property> OwnedProperties = new Il2CppGeneric.List<Property>();
        public static readonly Il2CppGeneric.List<Property> UnownedProperties = new Il2CppGeneric.List<Property>();
        public string PropertyName, PropertyCode, IsOwnedVariable;
        public float Price;
        public bool OwnedByDefault, HasChanged;
        public bool _IsOwned_k__BackingField;
        public bool IsOwned => _IsOwned_k__BackingField;
        public Il2CppGeneric.List<EntityFramework.BuildableItem> BuildableItems = new Il2CppGeneric.List<EntityFramework.BuildableItem>();
        public Il2CppGeneric.List<Employees.Employee> Employees = new Il2CppGeneric.List<Employees.Employee>();
        public GameObject ForSaleSign;
        public Transform ListingPoster;
        public Map.POI PoI;
    }

    public class LaunderingOperation : Il2CppSystem.Object { public float amount; }

    public class Business : Property
    {
        public static readonly Il2CppGeneric.List<Business> OwnedBusinesses = new Il2CppGeneric.List<Business>();
        public static readonly Il2CppGeneric.List<Business> UnownedBusinesses = new Il2CppGeneric.List<Business>();
        public Il2CppGeneric.List<LaunderingOperation> LaunderingOperations = new Il2CppGeneric.List<LaunderingOperation>();
        /// <summary>Pays the laundered batch into the bank and drops it.</summary>
        public void CompleteOperation(LaunderingOperation op)
        {
            LaunderingOperations.Remove(op);
            S1API.Money.Money.CreateOnlineTransaction("Money laundering", op.amount, 1f, PropertyName);
        }
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public bool IsPlayerOwned, IsOccupied;
        public Il2CppSystem.Guid GUID;
        public string VehicleName;
        public float VehiclePrice;
        public Storage.StorageEntity Storage;
        public Il2CppFishNet.Object.NetworkObject NetworkObject;
        public void DestroyVehicle() => Destroy(gameObject);
    }

    public class VehicleManager : DevUtilities.NetworkSingleton<VehicleManager>
    {
        public Il2CppGeneric.List<LandVehicle> AllVehicles = new Il2CppGeneric.List<LandVehicle>();
        public Il2CppGeneric.List<LandVehicle> PlayerOwnedVehicles = new Il2CppGeneric.List<LandVehicle>();
    }
}

namespace Il2CppScheduleOne.Variables
{
    /// <summary>The networked variables; this one store stands for every machine.</summary>
    public class VariableDatabase : DevUtilities.NetworkSingleton<VariableDatabase>
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        public void SetVariableValue(string name, string value, bool network = true) => _values[name] = value;
        public T GetValue<T>(string name) => _values.TryGetValue(name, out var v) ? (T)Convert.ChangeType(v, typeof(T)) : default;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class SaveInfo : Il2CppSystem.Object
    {
        public string SavePath;
        public Il2CppSystem.DateTime DateCreated;
    }

    public class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public SaveInfo ActiveSaveInfo;
        public bool IsGameLoaded;
        public string LoadedGameFolderPath;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerCamera : DevUtilities.PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
        public readonly List<string> activeUIElements = new List<string>();
        public bool canLook = true;
        public void AddActiveUIElement(string name) { if (!activeUIElements.Contains(name)) activeUIElements.Add(name); }
        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);
        public void SetCanLook(bool on) => canLook = on;
    }

    public class PlayerMovement : DevUtilities.PlayerSingleton<PlayerMovement> { public bool CanMove = true; }
}

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : DevUtilities.Singleton<NotificationsManager>
    {
        public readonly List<(string Title, string Text, Sprite Icon)> Sent = new List<(string, string, Sprite)>();
        public void SendNotification(string title, string text, Sprite icon, float duration = 5f, bool playSound = true)
        {
            Sent.Add((title, text, icon));
            Console.WriteLine($"[notification] {title}: {text}");
        }
    }
}

namespace Il2CppScheduleOne.Weather
{
    public class RainController : MonoBehaviour { }
}
