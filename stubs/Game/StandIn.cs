// Stands in for the game running a save, and for the player's phone: the start (stubs/Host) and the
// tests drive the game through this class. Loading a save folder reads its world.json (the game's
// own saving is not rebuilt: world.json is only read), builds the world, lets the phone make each
// app, then fires S1API's load event. A frame is 0.1 s.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Variables;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using MelonLoader;
using S1API.Lifecycle;
using S1API.PhoneApp;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace StandIn
{
    public static class Game
    {
        public static readonly List<PhoneApp> Apps = new List<PhoneApp>();
        public static MelonMod Mod { get; private set; }

        /// <summary>The mod loader's part: loads the mod's assembly and starts the mod by its MelonInfo.</summary>
        public static MelonMod LoadMod(string dll) => Mod = MelonMod.Load(Assembly.LoadFrom(dll));

        /// <summary>
        /// Each frame moves the clock on by 0.1 s and calls only the mod's OnUpdate. MelonLoader
        /// itself also calls OnLateUpdate and OnGUI every frame, so Frame never gives the mod an
        /// OnGUI call.
        /// </summary>
        public static void Frame() { Time.Step(0.1f); Mod?.OnUpdate(); }
        public static void Wait(float seconds) { for (int i = 0; i < Math.Round(seconds / 0.1f); i++) Frame(); }
        public static void Save() => GameLifecycle.SaveStart();
        /// <summary>
        /// In this stub the role is a flag that can be set directly. In FishNet,
        /// InstanceFinder.IsServer can only be read, and it reports the network manager's state.
        /// </summary>
        public static void SetRole(bool host) => Il2CppFishNet.InstanceFinder.IsServer = host;

        public static void Load(string folder)
        {
            if (LoadManager.Instance != null) ExitToMenu();
            var world = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "world.json"))).RootElement;
            var managers = new GameObject("Managers");
            var lm = managers.AddComponent<LoadManager>();
            managers.AddComponent<NotificationsManager>();
            managers.AddComponent<VariableDatabase>();
            var vehicles = managers.AddComponent<VehicleManager>();
            var created = world.TryGetProperty("created", out var c) ? c.GetDateTime().ToUniversalTime() : default;
            lm.ActiveSaveInfo = new SaveInfo { SavePath = folder, DateCreated = new Il2CppSystem.DateTime(created) };
            lm.LoadedGameFolderPath = folder;
            // The item registry is the game's, loaded once and kept across saves.
            if (!Registry.Items.ContainsKey("cash")) Registry.Items["cash"] = new ItemDefinition { ID = "cash", Icon = Blank(32) };

            var player = new GameObject("Player");
            var cam = player.AddComponent<PlayerCamera>();
            cam.Camera = Child("Camera", player).AddComponent<Camera>();
            player.AddComponent<PlayerMovement>();
            var rain = new GameObject("Rain");
            rain.AddComponent<RainController>();
            Child("RainDrops", rain).AddComponent<MeshRenderer>();
            var urp = new ScriptableRendererData();
            urp.rendererFeatures.Add(new ScriptableRendererFeature { name = "RainFeature" });
            GraphicsSettings.currentRenderPipeline = new UniversalRenderPipelineAsset { m_RendererDataList = new[] { urp } };

            foreach (var e in List(world, "properties")) BuildProperty(e);
            foreach (var e in List(world, "cars"))
            {
                var go = new GameObject(Text(e, "name"));
                var v = go.AddComponent<LandVehicle>();
                v.VehicleName = Text(e, "name");
                v.VehiclePrice = Number(e, "price");
                v.IsPlayerOwned = true;
                v.IsOccupied = Flag(e, "occupied");
                v.GUID = new Il2CppSystem.Guid(Guid.NewGuid());
                v.Storage = Storage(go, (int)Number(e, "trunk"));
                v.NetworkObject = go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
                vehicles.AllVehicles.Add(v);
                vehicles.PlayerOwnedVehicles.Add(v);
            }

            // The phone makes one instance of each app in the loaded assemblies.
            var phone = new GameObject("Phone");
            var home = Child("AppIcons", phone);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch { continue; }
                foreach (var t in types.Where(t => t.IsSubclassOf(typeof(PhoneApp)) && !t.IsAbstract))
                {
                    var app = (PhoneApp)Activator.CreateInstance(t);
                    app.Create(home.transform, phone.transform);
                    Apps.Add(app);
                }
            }
            lm.IsGameLoaded = true;
            GameLifecycle.LoadComplete();
        }

        private static void BuildProperty(JsonElement e)
        {
            var go = new GameObject(Text(e, "name"));
            var p = Flag(e, "business") ? go.AddComponent<Business>() : go.AddComponent<Property>();
            p.PropertyCode = Text(e, "code");
            p.PropertyName = Text(e, "name");
            p.Price = Number(e, "price");
            p.OwnedByDefault = Flag(e, "home");
            p.IsOwnedVariable = p.PropertyCode + "_owned";
            p.ForSaleSign = Child("ForSaleSign", go);
            p.ListingPoster = Child("ListingPoster", go).transform;
            p.PoI = Child("PoI", go).AddComponent<Il2CppScheduleOne.Map.POI>();
            Property.Properties.Add(p);
            SetOwned(p, Flag(e, "owned"));
            for (int i = 1; i <= (int)Number(e, "workers"); i++)
            {
                var w = Child("Worker " + i, go);
                var npc = w.AddComponent<Employee>();
                npc.Home = p;
                npc.ID = "employee_" + p.PropertyCode + "_" + i;
                npc.Movement = w.AddComponent<NPCMovement>();
                npc.Movement.Agent = w.AddComponent<UnityEngine.AI.NavMeshAgent>();
                npc.Avatar = w.AddComponent<Avatar>();
                npc.Avatar.Animation = w.AddComponent<AvatarAnimation>();
                w.AddComponent<NPCAnimation>().npc = npc;
                p.Employees.Add(npc);
                NPCManager.NPCRegistry.Add(npc);
            }
            foreach (var item in List(e, "equipment"))
            {
                var piece = Child("Equipment", go);
                var b = piece.AddComponent<BuildableItem>();
                b.Home = p;
                b.ItemInstance = new ItemInstance { Definition = new StorableItemDefinition { BasePurchasePrice = Number(item, "price") } };
                Storage(piece, (int)Number(item, "stored"));
                p.BuildableItems.Add(b);
            }
            foreach (var amount in List(e, "laundering"))
                ((Business)p).LaunderingOperations.Add(new LaunderingOperation { amount = amount.GetSingle() });
        }

        /// <summary>What buying a place does: it is owned, and the sign, poster and marker go.</summary>
        private static void SetOwned(Property p, bool owned)
        {
            p._IsOwned_k__BackingField = owned;
            (owned ? Property.UnownedProperties : Property.OwnedProperties).Remove(p);
            (owned ? Property.OwnedProperties : Property.UnownedProperties).Add(p);
            if (p is Business b)
            {
                (owned ? Business.UnownedBusinesses : Business.OwnedBusinesses).Remove(b);
                (owned ? Business.OwnedBusinesses : Business.UnownedBusinesses).Add(b);
            }
            p.ForSaleSign.SetActive(!owned);
            p.ListingPoster.gameObject.SetActive(!owned);
            p.PoI.gameObject.SetActive(!owned);
            VariableDatabase.Instance.SetVariableValue(p.IsOwnedVariable, owned ? "true" : "false");
        }

        /// <summary>The player buys the place with this code from the estate agent; false if it is owned already.</summary>
        public static bool Buy(string code)
        {
            var p = Property.Properties.FirstOrDefault(x => x.PropertyCode == code);
            if (p == null || p.IsOwned) return false;
            S1API.Money.Money.CreateOnlineTransaction("Bought " + p.PropertyName, -p.Price, 1f, p.PropertyName);
            SetOwned(p, true);
            return true;
        }

        /// <summary>Leaves to the main menu: the game says so, then the scene goes.</summary>
        public static void ExitToMenu()
        {
            GameLifecycle.PreSceneChange();
            foreach (var go in GameObject.Scene.ToList()) go.Kill();
            Property.Properties.Clear(); Property.OwnedProperties.Clear(); Property.UnownedProperties.Clear();
            Business.OwnedBusinesses.Clear(); Business.UnownedBusinesses.Clear();
            NPCManager.NPCRegistry.Clear();
            GraphicsSettings.currentRenderPipeline = null;
            Apps.Clear();
        }

        public static void Open() => Apps.FirstOrDefault()?.Container.SetActive(true);
        public static void Close() { foreach (var a in Apps) a.Container.SetActive(false); }

        /// <summary>The icons on the phone's home screen: label and the size of the drawn icon.</summary>
        public static List<string> HomeScreen()
            => Apps.Where(a => a.Icon.activeSelf).Select(a => $"{a.Icon.GetComponentsInChildren<Text>(false)[0].text}"
                + $" (icon {a.Icon.GetComponent<Image>().sprite?.texture.width ?? 0} px)").ToList();

        /// <summary>The open app's screen: its active texts in order, each button as "[n] label".</summary>
        public static List<string> Screen(List<Button> buttons = null)
        {
            var lines = new List<string>();
            var app = Apps.FirstOrDefault(a => a.IsOpen());
            if (app != null) Walk(app.Container.transform, lines, buttons ?? new List<Button>());
            return lines;
        }

        /// <summary>Taps button n (from 1) of the open app's screen; false if there is none.</summary>
        public static bool Tap(int n)
        {
            var buttons = new List<Button>();
            Screen(buttons);
            if (n < 1 || n > buttons.Count) return false;
            buttons[n - 1].onClick.Invoke();
            return true;
        }

        private static void Walk(Transform t, List<string> lines, List<Button> buttons)
        {
            if (!t.gameObject.activeSelf) return;
            var button = t.GetComponent<Button>();
            if (button != null)
            {
                buttons.Add(button);
                lines.Add($"[{buttons.Count}] {Plain(t.GetComponentsInChildren<Text>(false).FirstOrDefault()?.text)}");
                return;
            }
            var text = t.GetComponent<Text>();
            if (text != null && text.text.Length > 0) lines.Add(Plain(text.text));
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), lines, buttons);
        }

        private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");
        private static GameObject Child(string name, GameObject parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
        private static StorageEntity Storage(GameObject go, int items)
        {
            var s = go.AddComponent<StorageEntity>();
            if (items > 0) s.ItemSlots.Add(new ItemSlot { ItemInstance = new ItemInstance { Definition = new ItemDefinition { ID = "item" } }, Quantity = items });
            return s;
        }
        /// <summary>Missing art: a blank placeholder.</summary>
        private static Sprite Blank(int size) => Sprite.Create(new Texture2D(size, size, TextureFormat.RGBA32, false), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        private static IEnumerable<JsonElement> List(JsonElement e, string key)
            => e.TryGetProperty(key, out var v) ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
        private static string Text(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetString() : "";
        private static float Number(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetSingle() : 0f;
        private static bool Flag(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.GetBoolean();
    }
}
