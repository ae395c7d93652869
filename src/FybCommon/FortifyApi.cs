/*
 * Keeps one add-on's save data in a JSON file of its own per save slot, and routes calls such as
 * shelters, tree clearings, notifications and key handling either to Fortify Your Base through
 * FybLink or to local fallbacks. Init registers the game lifecycle handlers: OnLoaded reads or
 * migrates the data and raises AfterLoad, OnSaving raises BeforeSave and then writes the file, and
 * OnLeaving raises Unloaded and clears all per-game state. In between, the add-on reads and writes
 * string entries with GetData and SetData and calls Frame once per Update. _loaded,
 * _readThisSession and DataReady gate what each step may do, so the three handlers must keep
 * running in load, save, leave order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace FybCommon
{
    /// <summary>
    /// For add-ons for Fortify Your Base, in one small file
    /// - so there are no references to change if the implementation ever changes.
    /// An add-on calls FortifyApi: it saves its bit between sessions and reaches
    /// Fortify Your Base's features through the same few calls. If Fortify Your Base
    /// isn't there the same calls still work on their own, so no mod depends on
    /// another being installed.
    /// </summary>
    internal static class FortifyApi
    {
        static MelonLoader.MelonLogger.Instance _log;
        static string _folder;
        static MelonLoader.MelonPreferences_Entry<bool> _devKeys;
        static KeyCode _use = KeyCode.E;

        public static bool Linked => FybLink.Present;
        public static string LinkedVersion => FybLink.Present ? Safe(FybLink.Version, "?") : null;
        static readonly List<string> DrawnIdPrefixes = new List<string>();

        static int _inGameFrame = -1;
        /// <summary>
        /// Asked many times per frame, so the answer is worked out once per Time.frameCount and
        /// cached. Before the first load completes, LoadManager is not queried and the answer is
        /// false.
        /// </summary>
        public static bool InGame
        {
            get
            {
                if (Time.frameCount == _inGameFrame) return _inGame;
                _inGameFrame = Time.frameCount;
                _inGame = false;
                if (_loaded) { try { var lm = Il2CppScheduleOne.DevUtilities.Singleton<LoadManager>.Instance; _inGame = lm != null && lm.IsGameLoaded; } catch { } }
                return _inGame;
            }
        }
        /// <summary>
        /// Client and not server means a guest. If FishNet can't be reached, the game counts as
        /// host.
        /// </summary>
        public static bool IsGuest { get { try { return Il2CppFishNet.InstanceFinder.IsClient && !Il2CppFishNet.InstanceFinder.IsServer; } catch { return false; } } }
        public static bool IsHost => !IsGuest;
        /// <summary>
        /// True if either this add-on's own preference or Fortify Your Base's setting turns
        /// developer keys on.
        /// </summary>
        public static bool DevKeys => (_devKeys?.Value ?? false) || (FybLink.Present && Safe(FybLink.DevKeys, false));
        public static bool DataReady { get; private set; }
        public static KeyCode UseKey => FybLink.Present ? Safe(FybLink.UseKey, _use) : _use;

        static readonly List<(string, AudioClip)> NoSongs = new List<(string, AudioClip)>();
        public static IReadOnlyList<(string, AudioClip)> YourSongs
        {
            get
            {
                // Fortify Your Base's list, or an empty shared list when it is absent, returns
                // null or throws.
                if (FybLink.Present) { try { return FybLink.Songs() ?? NoSongs; } catch { } }
                return NoSongs;
            }
        }

        public static event Action BeforeSave, AfterLoad, Unloaded;
        /// <summary>
        /// The file's shape on disk. Created holds a SaveStamp value that OnLoaded checks to spot a
        /// slot reused by a new game.
        /// </summary>
        class SaveDoc { public int Version { get; set; } = 1; public string Created { get; set; } public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>(); }
        static Dictionary<string, string> _data = new Dictionary<string, string>();
        static bool _loaded, _inGame, _readThisSession;
        /// <summary>
        /// Call from the mod's initialisation, before any game loads. Each call subscribes the
        /// lifecycle handlers and adds the prefixes again. folder names both the preferences
        /// category and the save folder under UserData. A UseKey that Keys.Parse can't read falls
        /// back to E.
        /// </summary>
        public static void Init(MelonMod mod, string folder, string title, params string[] keepDrawnIdPrefixes)
        {
            _log = mod.LoggerInstance;
            _folder = folder;
            DrawnIdPrefixes.AddRange(keepDrawnIdPrefixes);
            var cat = MelonPreferences.CreateCategory(folder, title);
            _devKeys = cat.CreateEntry("DevKeys", false, "Developer keys", "Test keys (for the mod's author).");
            _use = Keys.Parse(cat.CreateEntry("UseKey", "E", "Use key",
                "Key for using things. With Fortify Your Base installed, its own use key is used instead.").Value, KeyCode.E);
            S1API.Lifecycle.GameLifecycle.OnLoadComplete += OnLoaded;
            S1API.Lifecycle.GameLifecycle.OnSaveStart    += OnSaving;
            S1API.Lifecycle.GameLifecycle.OnPreSceneChange += OnLeaving;
            _harmony = mod.HarmonyInstance;
        }

        static HarmonyLib.Harmony _harmony;
        static bool _patched;

        public static void Log(string msg) { _log?.Msg(msg); }

        /// <summary>One call from the add-on's Update each frame.</summary>
        public static void Frame()
        {
            // DrawPass limits itself to one run every two seconds, so calling Frame every frame is
            // cheap.
            Ui.Capture();
            Shared.Update();
            DrawPass();
            RainCover.Update();
            TreeCut.Update();
        }

        // the item whose icon shows on notifications
        static string _iconItem;
        static Sprite _icon;
        /// <summary>
        /// The icon is cleared here and looked up again on the next Notify, so a change of item
        /// takes effect.
        /// </summary>
        public static void SetNotifyIcon(string itemId) { _iconItem = itemId; _icon = null; }
        public static void Notify(string title, string text)
        {
            try
            {
                var nm = Il2CppScheduleOne.DevUtilities.Singleton<NotificationsManager>.Instance;
                if (nm == null) { Log($"{title}: {text}"); return; }
                // The icon is looked up in the item registry only once and then cached. A failed
                // lookup leaves it null, so it is tried again next time.
                if (_icon == null && !string.IsNullOrEmpty(_iconItem))
                    try { _icon = Il2CppScheduleOne.Registry.GetItem<ItemDefinition>(_iconItem)?.Icon; } catch { }
                // Without a notifications manager, or if sending throws, the text goes to the log
                // instead.
                nm.SendNotification(title, text, _icon, duration: 6f, playSound: true);
            }
            catch (Exception e) { Log($"{title}: {text} ({e.Message})"); }
        }
        public static void LogEvent(string kind, string place, int crew, string outcome)
        {
            if (FybLink.Present) { try { FybLink.LogEvent(kind, place, crew, outcome); } catch { } }
        }

        /// <summary>
        /// A null key or a missing entry gives null, and SetData never stores null, so null always
        /// means "not set".
        /// </summary>
        public static string GetData(string key) => key != null && _data.TryGetValue(key, out var v) ? v : null;
        public static void SetData(string key, string value) { if (key != null) _data[key] = value ?? ""; }

        static void OnLoaded()
        {
            _loaded = true;
            // Pins are patched only on the first load of the process, because Harmony patches
            // outlive scene changes.
            if (!_patched) { _patched = true; try { Pins.Patch(_harmony); } catch (Exception e) { Log("Pins: " + e.Message); } }
            // A fresh dictionary is used on each load, so nothing from the previous game carries
            // over if the file is missing or unreadable.
            _data = new Dictionary<string, string>();
            _file = FileFor(SavePath());
            bool read = true;
            try
            {
                if (_file != null && File.Exists(_file))
                {
                    var doc = JsonSerializer.Deserialize<SaveDoc>(File.ReadAllText(_file));
                    // A file whose stamp marks it as belonging to an earlier game in this slot is
                    // set aside by Retire. Its data is dropped, so the new game starts empty.
                    if (doc != null && SaveStamp.IsStale(_file, doc.Created))
                    {
                        Log("This is a new game in a save slot that was used before, so this mod starts fresh here (the old game's data was set aside).");
                        SaveStamp.Retire(_file);
                        doc = null;
                    }
                    if (doc?.Data != null) _data = doc.Data;
                }
                else if (_file != null)
                {
                    // Migrate runs only when this add-on has no file for the slot yet, so the copy
                    // from Fortify Your Base's save happens once. After the next save the file
                    // exists.
                    Migrate();  // a save from before this mod had its own file
                }
            }
            // After a file that couldn't be read (locked, an I/O error) nothing is written this
            // session; one that reads but isn't valid JSON is replaced at the next save.
            catch (Exception e) { read = e is JsonException; Log("Couldn't read the save (" + e.Message + "); starting fresh" + (read ? "." : ", and nothing is saved this session.")); }
            // Example: if File.ReadAllText throws an IOException, read is false. OnSaving then
            // returns early, so this session never overwrites a file it couldn't read.
            _readThisSession = read; DataReady = true;
            Log(FybLink.Present ? "Linked up with Fortify Your Base " + LinkedVersion + "." : "Running on its own.");
            // AfterLoad runs only after DataReady is set, so handlers can call GetData. A throwing
            // handler is logged and doesn't undo the load.
            try { AfterLoad?.Invoke(); } catch (Exception e) { Log("Load: " + e.Message); }
        }

        /// <summary>
        /// Before this mod kept its data in a file of its own, it kept it inside Fortify Your Base's
        /// save, in an entry under Addons: copy that block over once, so an upgrade doesn't start afresh.
        /// </summary>
        static void Migrate()
        {
            try
            {
                // Fortify Your Base's save for the same slot has the same file name under its own
                // HoldTheFort folder.
                var fortifySave = Path.Combine(MelonEnvironment.UserDataDirectory, "HoldTheFort", "Saves", Path.GetFileName(_file));
                if (!File.Exists(fortifySave)) return;
                // This passes null as the stamp, unlike OnLoaded, which passes the file's Created
                // value.
                if (SaveStamp.IsStale(fortifySave, null)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(fortifySave));
                // Only string values under an object named Addons are copied. Anything else in
                // that block is skipped, and n counts only what was taken.
                if (!doc.RootElement.TryGetProperty("Addons", out var block) || block.ValueKind != JsonValueKind.Object) return;
                int n = 0;
                foreach (var p in block.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) { _data[p.Name] = p.Value.GetString(); n++; }
                if (n > 0) Log("Picked up this save's progress from Fortify Your Base's save file.");
            }
            // Only bad JSON is handled here; a file that can't be read goes up to OnLoaded, so this
            // session writes no file of its own and the next load tries again.
            catch (Exception e) when (e is JsonException) { Log("Couldn't read Fortify Your Base's save file (" + e.Message + ")."); }
        }

        static void OnSaving()
        {
            // Nothing is written before a load has finished, or after a read that failed for a
            // reason other than bad JSON.
            if (!DataReady || !_readThisSession) return;
            // guests don't write the save
            if (IsGuest) return;
            string path;
            // BeforeSave runs first so add-ons can push their latest state with SetData. If a
            // handler throws, the save still goes ahead with whatever _data holds.
            try { BeforeSave?.Invoke(); }
            catch (Exception e) { Log("Save: " + e.Message); }
            // _file is normally set by OnLoaded. It is worked out again only if that found no save
            // path then.
            path = _file ?? FileFor(SavePath());
            if (path == null) return;
            // written to a temporary file first, then moved into place
            try
            {
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(new SaveDoc { Created = SaveStamp.Current(), Data = _data }, new JsonSerializerOptions { WriteIndented = true }));
                // File.Move in this form won't overwrite, so the old file is deleted just before
                // the move. If writing the temporary file fails, the previous save stays
                // untouched.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e) { Log("Couldn't save: " + e.Message); }
        }

        static void OnLeaving()
        {
            // Unloaded fires only if a load completed, so handlers never see a leave without a
            // matching AfterLoad.
            if (DataReady) { try { Unloaded?.Invoke(); } catch { } }
            DataReady = false; _loaded = false;
            // the saved data is dropped here, so this game's data isn't written into the next game's file
            _readThisSession = false; _file = null; _data = new Dictionary<string, string>();
            // Every helper's per-game state is reset here, so the next load starts from nothing.
            Shared.Reset();
            Pins.Reset();
            Drawn.Clear();
            RainCover.Reset();
            TreeCut.Reset();
        }

        static string _file;

        /// <summary>The game's own save folder for the slot in play.</summary>
        static string SavePath()
        {
            // This prefers the active save's path and falls back to the loaded game folder. It
            // returns null or empty when neither is known, such as on the main menu.
            var lm = Il2CppScheduleOne.DevUtilities.Singleton<LoadManager>.Instance;
            string p = null;
            try { p = lm?.ActiveSaveInfo?.SavePath; } catch { }
            if (string.IsNullOrEmpty(p)) { try { p = lm?.LoadedGameFolderPath; } catch { } }
            return p;
        }
        /// <summary>
        /// Gives a file name that is readable and unique per save folder: the folder's last name
        /// with unsafe characters turned to underscores, plus an 8-digit hex FNV-1a hash of the
        /// whole path. Example: ".../Saves/Save Game#2/" trims to ".../Save Game#2" and gives
        /// "Save_Game_2_" followed by the hash. Two slots with the same folder name under different
        /// parents still get different files.
        /// </summary>
        static string FileFor(string savePath)
        {
            if (string.IsNullOrWhiteSpace(savePath)) return null;
            var trimmed = savePath.TrimEnd('/', '\\');
            var safe = new System.Text.StringBuilder();
            foreach (char c in System.IO.Path.GetFileName(trimmed)) safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            uint h = 2166136261u;
            // The path is lowercased and its backslashes are turned to slashes before hashing, so
            // the same folder written with different case or separators maps to the same file.
            // Each UTF-16 character is XORed in whole, not byte by byte.
            foreach (char c in trimmed.ToLowerInvariant().Replace('\\', '/')) { h ^= c; h *= 16777619u; }
            // If Init never set a folder, "FortifyAddon" is used. The directory is created on
            // demand, so the first save of a slot works.
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, _folder ?? "FortifyAddon", "Saves");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, safe + "_" + h.ToString("x8") + ".json");
        }

        public static bool KeyDown(KeyCode k) { return Keys.Down(k); }
        public static bool KeyHeld(KeyCode k) => Keys.Held(k);

        /// <summary>
        /// Pass true while a text field has focus and false afterwards. It silences this add-on's
        /// keys, the game's input and Fortify Your Base's keys together.
        /// </summary>
        public static void Typing(bool on)
        {
            Keys.Suppressed = on;
            try { Il2CppScheduleOne.GameInput.IsTyping = on; } catch { }
            if (FybLink.Present) { try { FybLink.Suppress(on); } catch { } }
        }

        static Shader _lit;
        static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

        /// <summary>
        /// Tries URP Lit, then URP Simple Lit, then the shader of any loaded material whose shader
        /// name contains "Lit", then Standard. The first one found is cached for later calls.
        /// </summary>
        static Shader LitShader()
        {
            if (_lit != null) return _lit;
            _lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            if (_lit == null)
            {
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.shader != null && m.shader.name.Contains("Lit")) { _lit = m.shader; break; }
            }
            if (_lit == null) _lit = Shader.Find("Standard");
            return _lit;
        }

        /// <summary>
        /// Materials are cached by key alone, so later calls with the same key return the first
        /// material, whatever colour or settings they pass. Use a distinct key for each look.
        /// </summary>
        static Material MakeMat(string key, Color color, float metallic, float smoothness, Color? emission)
        {
            if (Mats.TryGetValue(key, out var cached) && cached != null) return cached;
            var m = new Material(LitShader()) { name = "FYBA_" + key };
            m.color = color;
            // Both the URP property names (_BaseColor, _Smoothness) and the Standard ones (color,
            // _Glossiness) are set, so the material looks right on whichever shader LitShader
            // found.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (emission.HasValue)
            {
                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission.Value);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            // This keeps the material from being freed by an unused-asset sweep while it sits only
            // in the cache.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Mats[key] = m;
            return m;
        }

        public static Material Mat(string key, Color c, float metallic = 0f, float smoothness = 0.3f) => MakeMat(key, c, metallic, smoothness, null);
        public static Material Emissive(string key, Color c, Color emission, float smoothness = 0.4f) => MakeMat(key, c, 0f, smoothness, emission);
        /// <summary>
        /// The emission is the base colour scaled by 2.5. For example, (0.4, 0.2, 0) glows at (1,
        /// 0.5, 0).
        /// </summary>
        public static Material Glow(string key, Color c) => MakeMat(key, c, 0f, 0.5f, c * 2.5f);

        /// <summary>
        /// pos, euler and scale are local to parent, because SetParent keeps local values rather
        /// than world ones.
        /// </summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material m, Vector3? euler = null, bool collider = false, string name = null)
        {
            var go = GameObject.CreatePrimitive(type);
            // DestroyImmediate removes the collider at once, so the new part can't block players
            // or raycasts even during this frame.
            if (!collider) UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler ?? Vector3.zero);
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            if (name != null) go.name = name;
            return go;
        }

        public static void UiFill(Rect r, Color c) => Ui.Fill(r, c);
        public static void UiFrame(Rect r, Color c, float t = 2f) => Ui.Frame(r, c, t);
        public static void UiText(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true) => Ui.Text(r, s, size, c, a, bold, true);
        public static bool UiButton(Rect r, string label, bool enabled = true, bool selected = false, int size = 17) => Ui.Button(r, label, enabled, selected, size);

        /// <summary>
        /// Call with the same name in CloseMenu. The camera tracks active UI elements by name, and
        /// this pair also locks and frees look, movement and the cursor.
        /// </summary>
        public static void OpenMenu(string name)
        {
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null) { cam.AddActiveUIElement(name); cam.SetCanLook(false); }
            }
            catch { }
            try
            {
                var move = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>.Instance;
                if (move != null) move.CanMove = false;
            }
            catch { }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void CloseMenu(string name)
        {
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null) { cam.RemoveActiveUIElement(name); cam.SetCanLook(true); }
            }
            catch { }
            try
            {
                var move = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>.Instance;
                if (move != null) move.CanMove = true;
            }
            catch { }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        static GUIStyle _hintStyle;

        /// <summary>A line of help text on a dark band low in the middle of the screen.</summary>
        public static void Hint(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            float sw = Screen.width, sh = Screen.height;
            // Everything is scaled from a 1080-pixel-high screen, clamped to 0.9–2. At 1440 high,
            // s ≈ 1.33, giving font size 23 and a band up to 1120 wide. At 720 high, s is held at
            // 0.9, giving size 15.
            float s = Mathf.Clamp(sh / 1080f, 0.9f, 2f);
            int size = Mathf.RoundToInt(17f * s);
            float w = Mathf.Min(sw - 40f, 840f * s);
            float h = 34f * s;
            try
            {
                if (_hintStyle == null) _hintStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = true };
                _hintStyle.fontSize = size;
                // The band grows to fit wrapped text. If GUI.skin isn't available, the one-line
                // height of 34·s is kept.
                h = Mathf.Max(h, _hintStyle.CalcHeight(new GUIContent(text), w - 24f * s) + 12f * s);
            }
            catch { }
            var r = new Rect(sw * 0.5f - w * 0.5f, sh * 0.68f, w, h);
            Ui.Fill(r, new Color(0f, 0f, 0f, 0.55f));
            Ui.Text(new Rect(r.x + 12f * s, r.y, r.width - 24f * s, r.height), text, size, Color.white, TextAnchor.MiddleCenter, true, true);
        }

        public static void ShareState(string key, string value) => Shared.Set(key, value);
        public static string SharedState(string key) => Shared.Get(key);
        public static void SendRequest(string key, string value) => Shared.Request(key, value);
        /// <summary>
        /// Registers interest in the key before taking, so requests for it are collected from then
        /// on.
        /// </summary>
        public static List<string> TakeRequests(string key) { Shared.Listen(key); return Shared.Take(key); }

        public static void Pin(GameObject npc, bool on)
        {
            try
            {
                var n = npc != null ? npc.GetComponent<NPC>() : null;
                if (n != null) Pins.Set(n, on);
            }
            catch { }
        }

        public static void KeepDrawn(NPC n)
        {
            if (n == null) return;
            try
            {
                var av = n.Avatar;
                if (av == null) return;
                // Ranges are only raised, to 130 units (squared for the visibility value), never
                // lowered. NPCs that already draw farther are left as they are.
                if (av._cullingRange < 130f) av._cullingRange = 130f;
                if (av._visibilityRangeSqr < 130f * 130f) av._visibilityRangeSqr = 130f * 130f;
            }
            catch { }
        }

        static float _nextDraw;
        static readonly HashSet<nint> Drawn = new HashSet<nint>();

        /// <summary>
        /// Every two seconds of unscaled time, finds the NPCs whose ID starts with one of the
        /// prefixes given to Init and keeps their draw range raised. It does nothing before a load
        /// or when no prefixes were given.
        /// </summary>
        static void DrawPass()
        {
            if (DrawnIdPrefixes.Count == 0 || Time.unscaledTime < _nextDraw || !_loaded) return;
            _nextDraw = Time.unscaledTime + 2f;
            try
            {
                var all = NPCManager.NPCRegistry;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    var n = all[i];
                    if (n == null) continue;
                    // Matched NPCs are remembered by native pointer, so the prefix check runs once
                    // per NPC. KeepDrawn is still applied to them on every pass.
                    bool mine = Drawn.Contains(n.Pointer);
                    if (!mine)
                    {
                        string id = n.ID ?? "";
                        foreach (var p in DrawnIdPrefixes)
                            if (id.StartsWith(p, StringComparison.Ordinal)) { mine = true; break; }
                        if (!mine) continue;
                        Drawn.Add(n.Pointer);
                    }
                    KeepDrawn(n);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only forwarded to Fortify Your Base. Without it, areas, build areas, food trucks and the
        /// dev view do nothing.
        /// </summary>
        public static void ReserveArea(string key, Vector3 centre, float radius, float lot = 0f)
        {
            if (FybLink.Present) { try { FybLink.ReserveArea(key, centre, radius, lot); } catch { } }
        }
        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform gridFrame = null)
        {
            if (FybLink.Present) { try { FybLink.AddBuildArea(key, inside, gridFrame); } catch { } }
        }
        public static void RemoveBuildArea(string key)
        {
            if (FybLink.Present) { try { FybLink.RemoveBuildArea(key); } catch { } }
        }
        /// <summary>
        /// Without Fortify Your Base, shelters fall back to RainCover. If a Fortify Your Base call
        /// throws, nothing is done at all.
        /// </summary>
        public static void AddShelter(string key, Func<Vector3, bool> inside)
        {
            if (FybLink.Present) { try { FybLink.AddShelter(key, inside); } catch { } }
            else RainCover.Add(key, inside);
        }
        public static void RemoveShelter(string key)
        {
            if (FybLink.Present) { try { FybLink.RemoveShelter(key); } catch { } }
            else RainCover.Remove(key);
        }
        /// <summary>
        /// Tree clearings fall back to TreeCut in the same way.
        /// </summary>
        public static void AddTreeClearing(string key, Vector3 centre, float radius)
        {
            if (FybLink.Present) { try { FybLink.AddTreeClearing(key, centre, radius); } catch { } }
            else TreeCut.Add(key, centre, radius);
        }
        public static void RemoveTreeClearing(string key)
        {
            if (FybLink.Present) { try { FybLink.RemoveTreeClearing(key); } catch { } }
            else TreeCut.Remove(key);
        }

        /// <summary>
        /// False means the truck was not parked: Fortify Your Base is absent, or the call failed.
        /// </summary>
        public static bool ParkFoodTruck(string key, Vector3 pos, float yaw)
        {
            if (FybLink.Present) { try { return FybLink.ParkFoodTruck(key, pos, yaw); } catch { } }
            return false;
        }
        public static void ReleaseFoodTruck(string key)
        {
            if (FybLink.Present) { try { FybLink.ReleaseFoodTruck(key); } catch { } }
        }
        public static bool FoodTruckParkedBy(string key)
        {
            if (FybLink.Present) { try { return FybLink.FoodTruckParkedBy(key); } catch { } }
            return false;
        }

        public static void DevView(Vector3 from, Vector3 at)
        {
            if (FybLink.Present) { try { FybLink.DevView(from, at); } catch { } }
        }
        public static void DevViewEnd()
        {
            if (FybLink.Present) { try { FybLink.DevViewEnd(); } catch { } }
        }

        /// <summary>
        /// Used for reads from Fortify Your Base, so an error in that mod gives the fallback value
        /// instead of an exception here.
        /// </summary>
        static T Safe<T>(Func<T> f, T fallback)
        {
            try { return f(); } catch { return fallback; }
        }
    }
}
