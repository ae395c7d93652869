using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FybCommon;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Weather;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace SellProperty.Tests
{
    /// <summary>Jobs 11 to 21: the add-on toolkit, FortifyApi, as SellCore sets it up, on the stand-ins.</summary>
    public class ToolkitTests : InGame
    {
        [Fact]
        public void Keys_LegacyReadsSuppressionUseKey_ThenTheNewInputSystemOnceLegacyThrows()
        {
            // With nothing configured the use key is E and developer keys are off.
            Assert.Equal(KeyCode.E, FortifyApi.UseKey);
            Assert.False(FortifyApi.DevKeys);
            // KeyDown is true only on the frame the key went down; KeyHeld stays true while it is
            // held.
            Time.Step(0.1f);
            UnityEngine.Input.Press(KeyCode.K);
            Assert.True(FortifyApi.KeyDown(KeyCode.K) && FortifyApi.KeyHeld(KeyCode.K));
            // While typing is flagged, both key reads are suppressed and the game's own typing
            // flag is set too.
            FortifyApi.Typing(true);
            Assert.False(FortifyApi.KeyDown(KeyCode.K) || FortifyApi.KeyHeld(KeyCode.K));
            Assert.True(GameInput.IsTyping);
            FortifyApi.Typing(false);
            // One frame later the same held key is no longer a fresh press but still counts as
            // held.
            Time.Step(0.1f);
            Assert.False(FortifyApi.KeyDown(KeyCode.K));
            Assert.True(FortifyApi.KeyHeld(KeyCode.K));
            UnityEngine.Input.Release(KeyCode.K);
            UnityEngine.Input.Type("ab");
            Assert.Equal("ab", Keys.Typed(false));

            // With the legacy input throwing, every read must fall back to the new Input System;
            // the pairs check that Unity key codes map onto the matching Key names, including the
            // numpad ones.
            UnityEngine.Input.Throws = true;
            var names = new[] { (KeyCode.Alpha5, Key.Digit5), (KeyCode.Return, Key.Enter), (KeyCode.KeypadEnter, Key.NumpadEnter), (KeyCode.Keypad7, Key.Numpad7) };
            foreach (var (code, key) in names)
            {
                Assert.False(FortifyApi.KeyDown(code));
                Keyboard.current[key].Press();
                Assert.True(FortifyApi.KeyDown(code) && FortifyApi.KeyHeld(code), code.ToString());
                Keyboard.current[key].Release();
            }
            Time.Step(0.1f);
            Keyboard.current[Key.H].Press();
            Keyboard.current[Key.Digit1].Press();
            Keyboard.current[Key.Backspace].Press();
            // From the new Input System, Typed(true) is expected to return H for H, ! for the 1
            // key and \b for Backspace.
            Assert.Equal("H!\b", Keys.Typed(true));
        }

        [Fact]
        public void Notify_CarriesTheCashIcon_AndGoesToTheLogWithoutANotificationsManager()
        {
            // With a game loaded, a notice goes to the notifications manager with the cash item's
            // icon.
            Load();
            FortifyApi.Notify("Title", "text");
            var sent = NotificationsManager.Instance.Sent.Last();
            Assert.Equal(("Title", "text"), (sent.Title, sent.Text));
            Assert.Same(Registry.GetItem<ItemDefinition>("cash").Icon, sent.Icon);
            // After leaving to the menu there is no manager, so the notice is written to the log
            // with the mod's prefix instead.
            Game.ExitToMenu();
            FortifyApi.Notify("Title", "to the log");
            Assert.Contains("[Sell Property] Title: to the log", Log);
        }

        [Fact]
        public void Shared_StateReadsBack_AndRequestsBetweenTwoFramesAreTakenInOrderOnce()
        {
            Load();
            // Shared state is a plain key-value store; an unknown key reads back null.
            FortifyApi.ShareState("weather", "rain");
            Assert.Equal("rain", FortifyApi.SharedState("weather"));
            Assert.Null(FortifyApi.SharedState("never set"));
            Assert.Empty(FortifyApi.TakeRequests("ask"));
            // Requests queue per channel and become takeable only after a Frame; "other" is kept
            // apart from "ask". The next Frame clears them, so each request is taken once, in the
            // order sent.
            FortifyApi.SendRequest("ask", "a");
            FortifyApi.SendRequest("ask", "b");
            FortifyApi.SendRequest("other", "c");
            FortifyApi.Frame();
            Assert.Equal(new[] { "a", "b" }, FortifyApi.TakeRequests("ask"));
            FortifyApi.Frame();
            Assert.Empty(FortifyApi.TakeRequests("ask"));
            FortifyApi.SendRequest("ask", "c");
            FortifyApi.Frame();
            Assert.Equal(new[] { "c" }, FortifyApi.TakeRequests("ask"));
        }

        [Fact]
        public void Shelter_HidesTheRainWhileTheCameraIsUnderCover()
        {
            Load();
            var camera = PlayerCamera.Instance.Camera.transform;
            var drops = Object.FindObjectsOfType<RainController>()[0].GetComponentsInChildren<Renderer>(true)[0];
            var feature = ((UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).m_RendererDataList[0].rendererFeatures[0];
            // The cover test is run against the camera's position: at the origin x is under 10, so
            // after a short wait the rain renderers and the first renderer feature of the pipeline
            // are switched off.
            FortifyApi.AddShelter("roof", p => p.x < 10f);
            Game.Wait(0.3f);
            Assert.False(drops.enabled || feature.isActive);
            // At x = 20 the camera is outside the cover and rain comes back.
            camera.position = new Vector3(20f, 0f, 0f);
            Game.Wait(0.3f);
            Assert.True(drops.enabled && feature.isActive);
            camera.position = Vector3.zero;
            Game.Wait(0.3f);
            // The camera is back under cover, but removing the shelter must restore the rain
            // regardless.
            FortifyApi.RemoveShelter("roof");
            Game.Wait(0.3f);
            Assert.True(drops.enabled && feature.isActive);
        }

        [Fact]
        public void TreeClearing_TakesOutTheTreesWithinItsRadiusMeasuredFlat_AndGivesThemBack()
        {
            Load();
            var terrain = new GameObject("Terrain").AddComponent<Terrain>();
            terrain.transform.position = new Vector3(100f, 0f, 0f);
            TreeInstance Tree(float x, float z) => new TreeInstance { position = new Vector3(x, 0f, z) };
            // Tree positions are fractions of the terrain size, so with the terrain at x = 100 and
            // size 100 the trees stand at world (110, 10), (150, 50) and (160, 50).
            var data = terrain.terrainData = new TerrainData { size = new Vector3(100f, 10f, 100f), treeInstances = new[] { Tree(0.1f, 0.1f), Tree(0.5f, 0.5f), Tree(0.6f, 0.5f) } };
            // The clearing at (150, 80, 50) with radius 5 is measured flat, ignoring the 80
            // height: only the tree at (150, 50) is within reach, the one at (160, 50) is 10 away,
            // so x values 0.1 and 0.6 remain.
            FortifyApi.AddTreeClearing("yard", new Vector3(150f, 80f, 50f), 5f);
            Game.Wait(0.3f);
            Assert.Equal(new[] { 0.1f, 0.6f }, data.treeInstances.Select(t => t.position.x));
            FortifyApi.RemoveTreeClearing("yard");
            Game.Wait(0.3f);
            Assert.Equal(3, data.treeInstances.Length);
            // A radius of 100 takes every tree; leaving to the menu gives all three back without a
            // remove call.
            FortifyApi.AddTreeClearing("all", new Vector3(150f, 0f, 50f), 100f);
            Game.Wait(0.3f);
            Assert.Equal(0, data.treeInstances.Length);
            Game.ExitToMenu();
            Assert.Equal(3, data.treeInstances.Length);
        }

        [Fact]
        public void Pin_SkipsWarps_CountsThePositionValid_ReadsVelocityZero_FreezesTheAnimation()
        {
            Load();
            var worker = Place("barn").Employees[0];
            var move = worker.Movement;
            var animation = worker.GetComponent<NPCAnimation>();
            move.Agent.velocity = new Vector3(1f, 0f, 2f);
            var below = new Vector3(0f, -100f, 0f);
            // While pinned, both warp calls are skipped, so the worker stays at the origin.
            FortifyApi.Pin(worker.gameObject, true);
            move.Warp(new Vector3(5f, 0f, 5f));
            move.Warp_Client(new Vector3(5f, 0f, 5f));
            Assert.Equal(Vector3.zero, worker.transform.position);
            // A pinned worker's position counts as valid even 100 units below the ground, and its
            // velocity and animation motion read zero though the agent still moves.
            Assert.True(move.IsNPCPositionValid(below));
            Assert.Equal(Vector3.zero, move.Velocity);
            animation.UpdateMovementAnimation();
            Assert.Equal(Vector3.zero, worker.Avatar.Animation.Motion);

            // Unpinning restores normal warps, validity checks and the agent's real velocity of
            // (1, 0, 2).
            FortifyApi.Pin(worker.gameObject, false);
            move.Warp(new Vector3(5f, 0f, 5f));
            Assert.Equal(new Vector3(5f, 0f, 5f), worker.transform.position);
            Assert.False(move.IsNPCPositionValid(below));
            Assert.Equal(new Vector3(1f, 0f, 2f), move.Velocity);
            animation.UpdateMovementAnimation();
            Assert.Equal(new Vector3(1f, 0f, 2f), worker.Avatar.Animation.Motion);
        }

        [Fact]
        public void KeepDrawn_RaisesTheRangesOnly_AndEveryTwoSecondsForTheGivenIdPrefixes()
        {
            Load();
            var (first, second) = (Place("barn").Employees[0], Place("barn").Employees[1]);
            first.Avatar._cullingRange = 200f;
            // KeepDrawn only raises ranges: the culling range of 200 is already above 130 and
            // stays, while the squared visibility range becomes 16900, which is 130 squared.
            FortifyApi.KeepDrawn(first);
            Assert.Equal((200f, 16900f), (first.Avatar._cullingRange, first.Avatar._visibilityRangeSqr));

            // The prefix list is private and static, so it is reached by reflection; the finally
            // block removes the entry so other tests start without it.
            var prefixes = (List<string>)typeof(FortifyApi).GetField("DrawnIdPrefixes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            prefixes.Add("employee_barn_");
            try
            {
                // The second worker was never passed to KeepDrawn, but its id matches the prefix,
                // so the periodic pass, run within 2.1 seconds, raises its ranges to 130 and
                // 16900.
                Game.Wait(2.1f);
                Assert.Equal((130f, 16900f), (second.Avatar._cullingRange, second.Avatar._visibilityRangeSqr));
            }
            finally { prefixes.Remove("employee_barn_"); }
        }

        /// <summary>
        /// Feeds one left click to both the legacy and the new input, then runs a Frame so the
        /// toolkit captures it for the next button check.
        /// </summary>
        private static void Click(float x, float y)
        {
            Time.Step(0.1f);
            UnityEngine.Input.mousePosition = new Vector3(x, y, 0f);
            UnityEngine.Input.Click(0);
            Mouse.current.position.Set(new Vector2(x, y));
            Mouse.current.leftButton.Press();
            FortifyApi.Frame();
        }

        [Fact]
        public void Ui_AButtonTakesTheCapturedClickOnceWhenEnabledAndInside_TextAndHintDraw()
        {
            var r = new Rect(100f, 100f, 200f, 40f);
            // Screen y runs up from the bottom while GUI y runs down, so height minus 120 lands at
            // GUI y 120, inside the rect's 100 to 140 band.
            Click(150f, UnityEngine.Screen.height - 120f);
            GUI.Drawn.Clear();
            // A disabled button returns false and leaves the click unused; the next enabled button
            // takes it and any later one finds it gone.
            Assert.False(FortifyApi.UiButton(r, "Off", enabled: false));
            Assert.True(FortifyApi.UiButton(r, "Go"));
            Assert.False(FortifyApi.UiButton(r, "Go"));
            Assert.Contains(GUI.Drawn, d => d.Text == "Go");
            // A click at screen y 120 is flipped to GUI y height minus 120, outside the rect, so
            // the button stays false.
            Click(150f, 120f);
            Assert.False(FortifyApi.UiButton(r, "Go"));

            GUI.Drawn.Clear();
            FortifyApi.UiFill(r, Color.gray);
            FortifyApi.UiFrame(r, Color.white, 3f);
            FortifyApi.UiText(r, "<b>Hi</b>", 14, Color.white);
            FortifyApi.Hint("Press E to sit down.");
            // The fill is drawn first with no text; the frame's bottom edge, third piece drawn, is
            // a 3-pixel strip at the rect's bottom.
            Assert.Equal((r, Color.gray, (string)null), GUI.Drawn[0]);
            Assert.Equal(new Rect(r.x, r.yMax - 3f, r.width, 3f), GUI.Drawn[2].Rect);
            Assert.Contains(GUI.Drawn, d => d.Text == "<b>Hi</b>");
            // The hint draws a translucent backing panel, checked by its x, width and 0.55 alpha,
            // with its text drawn last; GUI.color is expected back at white afterwards.
            Assert.Contains(GUI.Drawn, d => d.Rect.x == 540f && d.Rect.width == 840f && d.Color.a == 0.55f);
            Assert.Equal("Press E to sit down.", GUI.Drawn.Last().Text);
            Assert.Equal(Color.white, GUI.color);
        }

        [Fact]
        public void Menu_TakesLookMovementAndTheCursor_AndGivesThemBack()
        {
            Load();
            var (camera, movement) = (PlayerCamera.Instance, PlayerMovement.Instance);
            // Opening a menu pushes its name onto the camera's active UI list, stops looking and
            // moving, and frees and shows the cursor; closing it undoes all four.
            FortifyApi.OpenMenu("shop");
            Assert.Equal(("shop", false, false, CursorLockMode.None, true),
                (camera.activeUIElements.Single(), camera.canLook, movement.CanMove, Cursor.lockState, Cursor.visible));
            FortifyApi.CloseMenu("shop");
            Assert.Equal((0, true, true, CursorLockMode.Locked, false),
                (camera.activeUIElements.Count, camera.canLook, movement.CanMove, Cursor.lockState, Cursor.visible));
        }

        [Fact]
        public void Materials_AreCachedByKeyUntilDestroyed_AndPartsSitUnderTheirParent()
        {
            var red = new Color(1f, 0f, 0f);
            var m = FortifyApi.Mat("job20", red);
            // Materials are cached by key, so a second call with another color returns the first
            // material unchanged.
            Assert.Same(m, FortifyApi.Mat("job20", Color.white));
            Assert.Equal((red, "FYBA_job20", "Universal Render Pipeline/Lit"), (m.color, m.name, m.shader.name));
            var glow = FortifyApi.Glow("job20glow", red);
            Assert.Equal(MaterialGlobalIlluminationFlags.RealtimeEmissive, glow.globalIlluminationFlags);
            // Glow and Emissive share the cache, so the same key returns the realtime-emissive
            // material already made.
            Assert.Same(glow, FortifyApi.Emissive("job20glow", Color.white, Color.white));
            // Destroying a cached material makes the next call with that key build a new one.
            Object.Destroy(m);
            Assert.NotSame(m, FortifyApi.Mat("job20", red));

            var parent = new GameObject("Parent");
            var part = FortifyApi.Part(parent.transform, PrimitiveType.Cube, new Vector3(1f, 2f, 3f), Vector3.zero, m, name: "Post");
            Assert.Equal(("Post", parent.transform, new Vector3(1f, 2f, 3f)), (part.name, part.transform.parent, part.transform.localPosition));
            // Parts have no collider unless collider is true, and use the given material as their
            // shared material.
            Assert.Null(part.GetComponent<Collider>());
            Assert.Same(m, part.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.NotNull(FortifyApi.Part(parent.transform, PrimitiveType.Cube, Vector3.zero, Vector3.zero, m, collider: true).GetComponent<Collider>());
            Object.Destroy(parent);
        }

        [Fact]
        public void CompanionOnlyCalls_DoNothingWithoutTheCompanion()
        {
            // Without the companion linked, the query calls report false, null or empty and the
            // others have no effect.
            Assert.False(FortifyApi.Linked);
            Assert.Null(FortifyApi.LinkedVersion);
            FortifyApi.LogEvent("raid", "Barn", 3, "held");
            FortifyApi.ReserveArea("lot", Vector3.zero, 5f);
            FortifyApi.DevView(Vector3.zero, Vector3.zero);
            Assert.Empty(FortifyApi.YourSongs);
            Assert.False(FortifyApi.ParkFoodTruck("truck", Vector3.zero, 0f));
            Assert.False(FortifyApi.FoodTruckParkedBy("truck"));
        }
    }
}
