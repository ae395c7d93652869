/*
 * Shows a phone app that lists the player's sellable places and cars with their prices, and sells
 * one after a confirm prompt. Build lays out the title, a heading, a scrolling list and a hidden
 * confirm panel once, then calls Fill. Fill prices everything through Realty and Cars, and it
 * rebuilds the rows only when a fingerprint string of the quotes changes. A row's button calls
 * AskToSell or AskToSellCar, which store the choice and show the panel. ConfirmSell takes that
 * choice, runs the sale and refills. The public static Tick and Close reach the live screen
 * through the shared _instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using MelonLoader;
using S1API.PhoneApp;
using S1API.UI;
using S1API.Utils;
using UnityEngine;
using UnityEngine.UI;
using Vehicles = Il2CppScheduleOne.Vehicles;

namespace SellProperty
{
    /// <summary>
    /// When Fortify Your Base is installed its own Realty app sells your
    /// properties, so this one steps aside and only sells your cars.
    /// </summary>
    public sealed class RealtyApp : PhoneApp
    {
        /// <summary>
        /// The last app created; Tick and Close return early while it is null.
        /// </summary>
        private static RealtyApp _instance;
        private static Sprite _icon;
        /// <summary>
        /// Unscaled-time deadline before which Tick does nothing.
        /// </summary>
        private static float _nextFill;
        protected override string AppName => "SellProperty_Realty";
        protected override string AppTitle => "Sell Property & Cars";
        protected override string IconLabel => "Sell It";
        protected override string IconFileName => AppName + ".png";
        /// <summary>
        /// Drawn on first use and cached in the static _icon, so later reads reuse the same sprite.
        /// </summary>
        protected override Sprite IconSprite => _icon ?? (_icon = MakeIcon());

        protected override void OnCreated()
        {
            base.OnCreated();
            _instance = this;
        }

        // This must never throw.
        protected override void OnCreatedUI(GameObject container)
        {
            // A failure in Build is reported through Realty.Warn, and the inner try keeps a
            // failing Warn from escaping as well.
            try { Build(container); }
            catch (Exception e) { try { Realty.Warn("Realty app: couldn't build its screen (" + e.Message + ")."); } catch { } }
        }

        private RectTransform _list;
        private Text _head;
        private Text _confirmText;
        private GameObject _confirm;
        /// <summary>
        /// The car chosen in the confirm panel; ConfirmSell checks it before _pending.
        /// </summary>
        private Vehicles.LandVehicle _pendingCar;
        /// <summary>
        /// Fingerprint of the list last built; null forces the next Fill to rebuild, since no
        /// string Fill builds equals null.
        /// </summary>
        private string _shown = "";
        /// <summary>
        /// Result text of the last sale attempt; it heads the heading in bold and starts the
        /// fingerprint.
        /// </summary>
        private string _message;
        private void Build(GameObject container)
        {
            var panel = UIFactory.Panel("RealtyPanel", container.transform, new Color(0.07f, 0.08f, 0.07f));

            Place(UIFactory.Text("Title", "SELL PROPERTY", panel.transform, 26, TextAnchor.UpperCenter, FontStyle.Bold).rectTransform,
                  -8f, 40f, 20f);
            _head = UIFactory.Text("Head", "", panel.transform, 16, TextAnchor.UpperCenter);
            _head.color = new Color(0.72f, 0.85f, 0.7f);
            _head.horizontalOverflow = HorizontalWrapMode.Wrap;
            _head.supportRichText = true;
            // The title covers 8 to 48 units below the top; the heading starts 44 down and is 46
            // tall.
            Place(_head.rectTransform, -44f, 46f, 30f);

            _list = UIFactory.ScrollableVerticalList("RealtyList", panel.transform, out var sr);
            _list.sizeDelta = new Vector2(0, _list.sizeDelta.y); // full width, so the buttons sit inside
            var listRT = sr.GetComponent<RectTransform>();
            // The scroll view fills the panel with a 10-unit inset, except 96 units at the top
            // kept for the title and heading (the heading ends at 90).
            if (listRT != null) { listRT.anchorMin = new Vector2(0f, 0f); listRT.anchorMax = new Vector2(1f, 1f);
                                  listRT.offsetMin = new Vector2(10f, 10f); listRT.offsetMax = new Vector2(-10f, -96f); }
            if (sr != null)
            {
                // Raises the wheel scroll step to at least 40 without lowering a larger one.
                sr.scrollSensitivity = Mathf.Max(sr.scrollSensitivity, 40f);
            }

            _confirm = UIFactory.Panel("RealtyConfirm", panel.transform, new Color(0.06f, 0.07f, 0.06f, 1f));
            // Sets the panel's Image to full alpha; if the Image can't be read, the colour from
            // Panel stays.
            try { var img = _confirm.GetComponent<Image>(); if (img != null) img.color = new Color(0.06f, 0.07f, 0.06f, 1f); } catch { }
            _confirmText = UIFactory.Text("Text", "", _confirm.transform, 19, TextAnchor.UpperCenter);
            _confirmText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _confirmText.supportRichText = true;
            var crt = _confirmText.rectTransform;
            // The text takes the top 70% of the confirm panel, leaving the lower 30% for the two
            // buttons.
            crt.anchorMin = new Vector2(0f, 0.3f); crt.anchorMax = new Vector2(1f, 1f);
            crt.offsetMin = new Vector2(24f, 0f); crt.offsetMax = new Vector2(-24f, -24f);
            var (sell, sellBtn, _) = UIFactory.ButtonWithLabel("Sell", "Sell it", _confirm.transform,
                new Color(0.62f, 0.2f, 0.15f), 170f, 46f);
            // Both buttons sit at the bottom centre, 36 up, centred 100 either side; at 170 wide
            // that leaves a 30-unit gap.
            Anchor(sell.GetComponent<RectTransform>(), new Vector2(0.5f, 0f), new Vector2(-100f, 36f));
            var (keep, keepBtn, _) = UIFactory.ButtonWithLabel("Keep", "Keep it", _confirm.transform,
                new Color(0.22f, 0.4f, 0.24f), 170f, 46f);
            Anchor(keep.GetComponent<RectTransform>(), new Vector2(0.5f, 0f), new Vector2(100f, 36f));
            EventHelper.AddListener(ConfirmSell, sellBtn.onClick);
            // Keep drops both pending choices, so a later Sell click with nothing pending only
            // hides the panel.
            EventHelper.AddListener(() => { _pending = null; _pendingCar = null; _confirm.SetActive(false); }, keepBtn.onClick);
            _confirm.SetActive(false);

            // Makes the first Fill rebuild the rows even if an older fingerprint matched.
            _shown = null;
            Fill();
        }

        /// <summary>
        /// Stretches rt across the top of its parent with its pivot on its top edge, so y is the
        /// offset down from the top and margin is the total width taken off, half from each side.
        /// </summary>
        private static void Place(RectTransform rt, float y, float h, float margin)
        {
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1); rt.pivot = new Vector2(0.5f, 1);
            rt.sizeDelta = new Vector2(-margin, h); rt.anchoredPosition = new Vector2(0, y);
        }

        /// <summary>
        /// Pins rt's bottom-centre pivot to one anchor point and keeps its own size; pos is the
        /// offset from that point.
        /// </summary>
        private static void Anchor(RectTransform rt, Vector2 anchor, Vector2 pos)
        {
            rt.anchorMin = anchor; rt.anchorMax = anchor; rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = pos;
        }

        // ---- ticking -------------------------------------------------------

        public static void Tick()
        {
            // Runs at most once per interval: every second while the app is shown, every 3 seconds
            // while it isn't.
            if (_instance == null || Time.unscaledTime < _nextFill) return;
            _nextFill = Time.unscaledTime + (Realty.ShowApp ? 1f : 3f);
            // HideIcon stops searching once it has found the icon.
            if (!Realty.ShowApp) { _instance.HideIcon(); return; }
            // Only refill while the app is actually on screen.
            bool open = false;
            try { open = _instance.IsOpen(); } catch { }
            // While closed, clearing _shown makes the next open rebuild the rows instead of
            // keeping an older list.
            if (!open) { _instance._shown = null; return; }
            try { _instance.Fill(); } catch { }
        }

        /// <summary>
        /// Drops any pending sale and the last result message and hides the confirm panel.
        /// </summary>
        public static void Close() // forget any open sale
        {
            if (_instance == null) return;
            _instance._pending = null;
            _instance._pendingCar = null;
            _instance._message = null;
            try { if (_instance._confirm != null) _instance._confirm.SetActive(false); } catch { }
        }

        private bool _iconHidden;
        /// <summary>
        /// Scans every RectTransform, inactive ones included, for one named AppName under a parent
        /// named AppIcons, and turns each match off. _iconHidden is set only on a match, so a miss
        /// is retried on a later Tick.
        /// </summary>
        private void HideIcon()
        {
            if (_iconHidden) return;
            try
            {
                foreach (var rt in UnityEngine.Object.FindObjectsOfType<RectTransform>(true))
                {
                    if (rt == null || rt.name != AppName || rt.parent == null || rt.parent.name != "AppIcons") continue;
                    rt.gameObject.SetActive(false);
                    _iconHidden = true; // actually found it
                }
            }
            catch { }
        }

        // ---- filling -------------------------------------------------------

        private void Fill()
        {
            // Does nothing until Build has made the heading and the list.
            if (_list == null || _head == null) return;
            // With ShowProperties off only cars are priced, so no property rows are built.
            var owned = Realty.ShowProperties ? Realty.Sellable() : new List<Il2CppScheduleOne.Property.Property>();
            var cars = new List<Cars.CarQuote>();
            foreach (var v in Cars.Owned())
                cars.Add(Cars.Price(v));
            var quotes = new List<Realty.Quote>();
            // The fingerprint starts with the message, so a new sale result forces a rebuild.
            var sb = new StringBuilder(_message ?? "");
            foreach (var p in owned)
            {
                var q = Realty.Price(p, countStored: false);
                quotes.Add(q);
                sb.Append(q.Name).Append(q.Total).Append(';');
            }
            // Occupancy and the trunk count are in it too, so a row's note follows them.
            foreach (var c in cars)
                sb.Append("car:").Append(c.Id).Append(c.Price).Append(c.Occupied).Append(c.Stored).Append(';');
            // Share is clamped to 0..1 before rounding: 0.75 shows as 75%, and anything above 1
            // shows as 100%.
            int pct = Mathf.RoundToInt(Mathf.Clamp01(Realty.Share()) * 100f);
            string head = owned.Count == 0 && cars.Count == 0
                ? "You don't own anything you can sell right now."
                : Realty.ShowProperties
                    ? $"Places and cars sell for {pct}% of what you paid (places also get {pct}% of the shop price of any equipment left inside)."
                    : $"Your cars sell for {pct}% of what you paid. Sell your places in Fortify Your Base's Realty app.";
            // The heading is written on every Fill, before the early return, so message and share
            // changes show even when the rows are kept.
            if (!string.IsNullOrEmpty(_message)) head = "<b>" + _message + "</b>\n" + head;
            _head.text = head;

            // Rows are rebuilt only when a name, total, car id, price, occupancy or trunk count
            // has changed; otherwise the existing buttons stay.
            if (sb.ToString() == _shown) return;
            _shown = sb.ToString();

            // rebuild the list
            for (int i = _list.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_list.GetChild(i).gameObject);
            // Destroy takes effect at the end of the frame, so the old rows are still children
            // while the new ones are added.
            foreach (var q in quotes)
            {
                var row = new GameObject("Row");
                row.transform.SetParent(_list, false);
                row.AddComponent<RectTransform>();
                var le = row.AddComponent<LayoutElement>();
                // A fixed 70-unit height, so the list's layout stacks the rows evenly.
                le.preferredHeight = 70f; le.minHeight = 70f;
                row.AddComponent<Image>().color = new Color(0.13f, 0.15f, 0.13f);

                // Equipment is shown only when the quote counted at least one item.
                string items = q.Items > 0 ? $"  +  ${q.Equipment:N0} equipment" : "";
                var label = UIFactory.Text("Text",
                    $"<b>{q.Name}</b>\n<size=16>Paid ${q.Paid:N0}.  Sells for ${q.Price:N0}{items}</size>",
                    row.transform, 20, TextAnchor.MiddleLeft);
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.supportRichText = true;
                var lrt = label.rectTransform;
                lrt.anchorMin = new Vector2(0, 0); lrt.anchorMax = new Vector2(1, 1);
                // The label stops 150 units short of the right edge, leaving room for the 136-wide
                // button placed 10 in from that edge.
                lrt.offsetMin = new Vector2(12f, 3f); lrt.offsetMax = new Vector2(-150f, -3f);

                // Property buttons show the total with equipment; car buttons show the price
                // alone.
                var (go, button, text) = UIFactory.ButtonWithLabel("Sell", $"Sell ${q.Total:N0}", row.transform,
                    new Color(0.55f, 0.22f, 0.15f), 136f, 44f);
                var brt = go.GetComponent<RectTransform>();
                brt.anchorMin = new Vector2(1, 0.5f); brt.anchorMax = new Vector2(1, 0.5f);
                brt.pivot = new Vector2(1, 0.5f); brt.anchoredPosition = new Vector2(-10f, 0f);
                text.fontSize = 17;

                // Each listener captures this row's property.
                var p = q.Prop;
                EventHelper.AddListener(() => AskToSell(p), button.onClick);
            }

            foreach (var c in cars)
            {
                var row = new GameObject("CarRow");
                row.transform.SetParent(_list, false);
                row.AddComponent<RectTransform>();
                var le = row.AddComponent<LayoutElement>();
                le.preferredHeight = 70f; le.minHeight = 70f;
                row.AddComponent<Image>().color = new Color(0.12f, 0.14f, 0.17f);

                // Occupancy takes precedence over the trunk count in the note.
                string note = c.Occupied ? "  (someone's in it)"
                            : c.Stored > 0 ? $"  ({c.Stored} item(s) in the trunk)" : "";
                var label = UIFactory.Text("Text",
                    $"<b>{c.Name}</b>  <size=14>car</size>\n<size=16>Paid ${c.Paid:N0}.  Sells for ${c.Price:N0}{note}</size>",
                    row.transform, 20, TextAnchor.MiddleLeft);
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.supportRichText = true;
                var lrt = label.rectTransform;
                lrt.anchorMin = new Vector2(0, 0); lrt.anchorMax = new Vector2(1, 1);
                lrt.offsetMin = new Vector2(12f, 3f); lrt.offsetMax = new Vector2(-150f, -3f);

                var (go, button, text) = UIFactory.ButtonWithLabel("SellCar", $"Sell ${c.Price:N0}", row.transform,
                    new Color(0.55f, 0.22f, 0.15f), 136f, 44f);
                var brt = go.GetComponent<RectTransform>();
                brt.anchorMin = new Vector2(1, 0.5f); brt.anchorMax = new Vector2(1, 0.5f);
                brt.pivot = new Vector2(1, 0.5f); brt.anchoredPosition = new Vector2(-10f, 0f);
                text.fontSize = 17;

                var v = c.Veh;
                EventHelper.AddListener(() => AskToSellCar(v), button.onClick);
            }
        }

        private Il2CppScheduleOne.Property.Property _pending;

        private void AskToSell(Il2CppScheduleOne.Property.Property p)
        {
            // Clicks that come before Build has finished, or with no property, are ignored.
            if (p == null || _confirm == null) return;
            // Priced again with countStored: true for the prompt, while the list uses
            // countStored: false.
            var q = Realty.Price(p, countStored: true);
            var sb = new StringBuilder();
            sb.Append($"<size=26><b>Sell {q.Name}?</b></size>\n\n");
            sb.Append($"You get <b>${q.Total:N0}</b> in your bank account");
            sb.Append(q.Items > 0 ? $": ${q.Price:N0} for the place and ${q.Equipment:N0} for the {q.Items} piece(s) of equipment inside." : ".");
            sb.Append('\n');
            // The worker and laundering lines appear only for nonzero amounts.
            if (q.Workers > 0) sb.Append($"\nYour {q.Workers} worker(s) there will be let go.");
            if (q.Laundering > 0f) sb.Append($"\nThe ${q.Laundering:N0} being laundered there is paid in first.");
            sb.Append(q.Stored > 0
                ? $"\n<color=#ffb27a>Still stored inside: {q.Stored} item(s). Anything left inside (product, cash, plants) goes with the sale.</color>"
                : "\nAnything still inside (product, cash, plants) goes with the sale.");
            sb.Append("\n\nIt goes back on the market at its full price.");
            _confirmText.text = sb.ToString();
            _pending = p;
            _confirm.SetActive(true);
        }

        private void AskToSellCar(Vehicles.LandVehicle v)
        {
            if (v == null || _confirm == null) return;
            // Priced again on click, so the prompt reflects the car's occupancy and trunk as they
            // are now.
            var c = Cars.Price(v);
            string text = $"<size=26><b>Sell your {c.Name}?</b></size>\n\nYou get <b>${c.Price:N0}</b> in your bank account"
                        + $" ({Mathf.RoundToInt(Mathf.Clamp01(Realty.Share()) * 100f)}% of the ${c.Paid:N0} it cost).";
            if (c.Occupied) text += "\n<color=#ffb27a>Someone's in it: everyone has to get out first.</color>";
            if (c.Stored > 0) text += $"\n<color=#ffb27a>Its trunk still has {c.Stored} item(s) in it: empty it first.</color>";
            text += "\n\nThe car is gone once it's sold.";
            _confirmText.text = text;
            // Clearing _pending means ConfirmSell can only act on this car.
            _pending = null;
            _pendingCar = v;
            _confirm.SetActive(true);
        }

        private void ConfirmSell()
        {
            // The choice is read and cleared before selling, so the same choice is not acted on
            // twice.
            var car = _pendingCar;
            _pendingCar = null;
            if (car != null)
            {
                if (_confirm != null) _confirm.SetActive(false);
                // The sale's return text becomes the message; an exception becomes the message
                // instead and is also logged.
                try { _message = Cars.Sell(car); }
                catch (Exception e) { _message = "Couldn't sell it: " + e.Message; Realty.Warn(_message); }
                // Clearing _shown makes Fill rebuild the rows with the new message.
                _shown = null;
                Fill();
                return;
            }
            var p = _pending;
            _pending = null;
            if (_confirm != null) _confirm.SetActive(false);
            // With nothing pending, the click only hides the panel.
            if (p == null) return;
            try { _message = Realty.Sell(p); }
            catch (Exception e) { _message = "Couldn't sell it: " + e.Message; Realty.Warn(_message); }
            _shown = null;
            Fill();
        }
        // A little estate-agent "For sale" board.
        private static Sprite MakeIcon()
        {
            // 128x128 pixels stored by rows: index y * 128 + x, with y counting up from the bottom
            // of the texture.
            var px = new Color32[128 * 128];
            var bg = new Color(0.16f, 0.42f, 0.24f);
            var board = new Color(0.96f, 0.95f, 0.9f);
            var stroke = new Color(0.16f, 0.42f, 0.24f);
            var sold = new Color(0.95f, 0.72f, 0.2f);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Later tests overwrite earlier ones, so the sticker and its $ are drawn over
                    // the sign.
                    var c = bg;
                    if (x >= 34 && x <= 94 && y >= 26 && y <= 70) c = board;                                  // the sign
                    // A triangle that narrows as y rises: at y = 70 its half-width is 34 * 1.15 =
                    // 39.1, at y = 103 only 1.15.
                    if (y > 68 && y < 104 && Mathf.Abs(x - 64) < (104 - y) * 1.15f) c = board;                // the post
                    if (x >= 56 && x <= 72 && y >= 26 && y <= 52) c = stroke;                                 // doorway
                    if (x >= 80 && x <= 86 && y >= 84 && y <= 100) c = board;                                 // a corner hanging down
                    // "$"
                    float dx = x - 98, dy = y - 40;
                    // A disc of radius 15 centred at (98, 40).
                    if (dx * dx + dy * dy < 15f * 15f) c = sold;                                             // a round sticker
                if (Mathf.Abs(dx) < 2.5f && Mathf.Abs(dy) < 9f) c = board;                                    // the stem of the $
                if (Mathf.Abs(dy - 5) < 2 && Mathf.Abs(dx) < 6) c = board;                                    // top bar
                if (Mathf.Abs(dy + 5) < 2 && Mathf.Abs(dx) < 6) c = board;                                    // bottom bar
                    px[y * 128 + x] = c;
                }
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            // SetPixels32 takes an Il2Cpp array here, so the managed pixels are wrapped first.
            tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(px));
            tex.Apply();
            // Keeps Unity from unloading the texture and sprite when nothing in the scene refers
            // to them, since _icon keeps reusing them.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sp = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
            sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sp;
        }
    }
}
