/*
 * Registers the mod with MelonLoader, creates the sell-percent preference and hooks Realty into
 * FortifyApi's load, save and unload events. OnInitializeMelon wires in Realty's share and
 * logging, then marks the mod ready only if every step succeeded. From then on, OnUpdate drives
 * FortifyApi and Realty each frame while in game. When Fortify Your Base is linked, it turns
 * property sales off.
 */
using System;
using MelonLoader;
using UnityEngine;
using FybCommon;

[assembly: MelonInfo(typeof(SellProperty.SellCore), "Sell Property", "1.0.0", "Sell Property authors")]

namespace SellProperty
{
    public sealed class SellCore : MelonMod
    {
        private static MelonPreferences_Entry<float> _share;
        /// <summary>
        /// _ok keeps OnUpdate idle until setup has finished without error; _toldLinked makes the
        /// linked notice log once.
        /// </summary>
        private static bool _ok, _toldLinked;

        public override void OnInitializeMelon()
        {
            try
            {
                FortifyApi.Init(this, "SellProperty", "Sell Property", Array.Empty<string>());
                _share = MelonPreferences.GetCategory("SellProperty").CreateEntry("SellPercent",
                    75f, "Sell percent",
                    "How much of what you paid you get back when you sell (0 to 100). Equipment left inside is bought back at the same share of its shop price.");

                // Turns the percent into a fraction: 75 gives 0.75, values outside 0..100 are
                // clamped, and 75 is used while the entry is null.
                Realty.Share = () => Mathf.Clamp(_share?.Value ?? 75f, 0f, 100f) / 100f;
                Realty.Log = s => LoggerInstance.Msg(s);
                Realty.Warn = s => LoggerInstance.Warning(s);
                FortifyApi.SetNotifyIcon("cash"); // Realty sells for cash
                FortifyApi.AfterLoad += Realty.Loaded;
                FortifyApi.BeforeSave += Realty.Saving;
                FortifyApi.Unloaded += Realty.Reset;
                _ok = true;
                LoggerInstance.Msg("Sell Property loaded. Open the Realty app on your phone to sell a place you own.");
            }
            catch (Exception e) { LoggerInstance.Error("Sell Property couldn't start: " + e.Message
                + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
        }

        /// <summary>
        /// Starts far in the past, so the first error is logged at once.
        /// </summary>
        private static float _warnedAt = -100f;
        public override void OnUpdate()
        {
            // Nothing runs until setup has succeeded and a game is loaded.
            if (!_ok || !FortifyApi.InGame) return;
            try
            {
                FortifyApi.Frame();
                Realty.ShowApp = true;
                Realty.ShowProperties = !FortifyApi.Linked;
                if (FortifyApi.Linked && !_toldLinked)
                {
                    _toldLinked = true;
                    LoggerInstance.Msg("Fortify Your Base is installed and sells your properties in its own Realty app, "
                                     + "so this Realty app only sells your cars.");
                }
                Realty.Update();
            }
            catch (Exception e)
            {
                // Warn at most once every 30 seconds.
                if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; LoggerInstance.Warning("Sell Property: " + e.Message); }
            }
        }
    }
}
