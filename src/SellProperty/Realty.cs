/*
 * Lets the player sell owned places for a share of their price and keeps them on the market
 * afterwards. The codes of sold places sit in a list that Saving writes to the profile as JSON
 * under DataKey and Loaded reads back. Loaded then strips any of those places the save still marks
 * as owned. Sell works only on the host: it completes laundering, lets workers go, destroys
 * fittings, unowns the place and pays the quote's Total. Update does nothing until Loaded sets the
 * ready flag. After that it ticks the app and the car requests every frame, and once a second it
 * drops any code whose place is owned again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Property;
using S1API.Money;
using UnityEngine;

namespace SellProperty
{
    /// <summary>
    /// The player can sell any place they own for what it cost, minus what the estate agent keeps.
    /// Sold places go back on the market, where they can be bought again.
    /// </summary>
    internal static class Realty
    {
        /// <summary>Key of the list of sold places in the save.</summary>
        public const string DataKey = "SoldProperties";

        /// <summary>The share of the price the seller gets.</summary>
        public static Func<float> Share = () => 0.75f;
        /// <summary>
        /// Both default to empty delegates, so calls made before anything is assigned do nothing
        /// instead of throwing.
        /// </summary>
        public static Action<string> Log = delegate { };
        public static Action<string> Warn = delegate { };

        /// <summary>
        /// Set by Loaded and cleared by Reset; while false, Update returns at once, so nothing runs
        /// outside a loaded profile.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Unscaled time of the next sold-list check: Loaded puts it 3 seconds ahead, and Update
        /// moves it 1 second ahead after each check.
        /// </summary>
        private static float _nextCheck;

        public static bool ShowApp = true;
        public static bool ShowProperties = true;
        /// <summary>Property codes of places sold that nobody owns again.</summary>
        private static readonly System.Collections.Generic.List<string> Sold = new System.Collections.Generic.List<string>();

        /// <summary>Places the player owns that can be sold. The home itself never shows.</summary>
        public static List<Property> Sellable()
        {
            List<Property> list = new List<Property>();
            try
            {
                Il2CppSystem.Collections.Generic.List<Property> owned = Property.OwnedProperties;
                for (int i = 0; owned != null && i < owned.Count; i++)
                {
                    Property p = owned[i];
                    if (p == null) continue;
                    // OwnedByDefault marks the player's home, which is never sold this way.
                    if (p.OwnedByDefault) continue;
                    // Places with no positive price are left out, so a free place is never offered
                    // for nothing.
                    if (p.Price <= 0f) continue;
                    list.Add(p);
                }
            }
            catch (Exception e) { Warn("Couldn't list your properties: " + e.Message); }
            // Sorted by display name, ignoring case, so the list keeps a steady order however the
            // game orders its owned list.
            list.Sort((a, b) => string.Compare(Name(a), Name(b), StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>A property's own name, falling back to its code.</summary>
        public static string Name(Property p)
        {
            // A blank or whitespace name falls back to the property code; any exception gives the
            // plain word "Property".
            try { string n = p.PropertyName; return string.IsNullOrWhiteSpace(n) ? p.PropertyCode : n; }
            catch { return "Property"; }
        }

        /// <summary>
        /// Searches every property, owned or not, for a case-insensitive code match and returns the
        /// first one. It returns null when there is no match or the lookup throws.
        /// </summary>
        private static Property ByCode(string code)
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<Property> list = Property.Properties;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    if (list[i] != null && string.Equals(list[i].PropertyCode, code, StringComparison.OrdinalIgnoreCase))
                        return list[i];
                }
            }
            catch { }
            return null;
        }

        /// <summary>What a place is worth right now: its price, less what the agent keeps.</summary>
        public static Quote Price(Property p, bool countStored = false)
        {
            // The share is clamped to 0..1. For example, a 10000 place at 0.75 is quoted 7500.
            float share = Mathf.Clamp(Share(), 0f, 1f);
            Quote q = new Quote { Prop = p, Name = Name(p), Paid = p.Price };
            q.Price = Mathf.Round(p.Price * share);
            // Each fitting adds its item's base purchase price, and the sum is scaled by the same
            // share. Two 400 fittings give 800 × 0.75 = 600 Equipment, so Total is 8100.
            float fittings = 0f;

            try
            {
                Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> items = p.BuildableItems;
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    Il2CppScheduleOne.EntityFramework.BuildableItem item = items[i];
                    if (item == null || item.IsDestroyed) continue;
                    // Items counts every live buildable, including those whose definition can't be
                    // read and so add nothing to the price.
                    q.Items++;
                    try
                    {
                        Il2CppScheduleOne.ItemFramework.StorableItemDefinition def =
                            item.ItemInstance?.Definition?.TryCast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
                        if (def != null) fittings += def.BasePurchasePrice;
                    }
                    catch { }
                    // Container contents are only walked when the caller asks for them; Sell
                    // passes false.
                    if (countStored) q.Stored += Stored(item.gameObject);
                }
            }
            catch { }

            q.Equipment = Mathf.Round(fittings * share);

            // Workers and Laundering are only reported in the quote; neither changes Total.
            try { q.Workers = p.Employees != null ? p.Employees.Count : 0; } catch { }

            try
            {
                Business b = p.TryCast<Business>();
                if (b?.LaunderingOperations != null)
                    for (int i = 0; i < b.LaunderingOperations.Count; i++)
                        q.Laundering += b.LaunderingOperations[i]?.amount ?? 0f;
            }
            catch { }

            return q;
        }

        /// <summary>Units held in any container of an item and its children.</summary>
        private static int Stored(GameObject go)
        {
            int count = 0;
            try
            {
                // Slot owners are tracked by native pointer, so the same object is never counted
                // twice.
                System.Collections.Generic.HashSet<IntPtr> seen = new System.Collections.Generic.HashSet<IntPtr>();
                MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    Il2CppScheduleOne.ItemFramework.IItemSlotOwner owner =
                        all[i] != null ? all[i].TryCast<Il2CppScheduleOne.ItemFramework.IItemSlotOwner>() : null;
                    if (owner == null || !seen.Add(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)owner).Pointer)) continue;

                    Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots = owner.ItemSlots;
                    for (int j = 0; slots != null && j < slots.Count; j++)
                        if (slots[j] != null) count += Mathf.Max(0, slots[j].Quantity);
                }
            }
            catch { }
            return count;
        }

        /// <summary>
        /// Sell a place: running laundering operations are completed, workers are let go, the
        /// fittings are removed, and the place goes back on the market. The seller is paid for the
        /// place and its equipment.
        /// </summary>
        public static string Sell(Property p)
        {
            // Ownership is checked before the host test, so an already sold place gives the
            // ownership message even on a guest.
            if (p == null || !p.IsOwned) return "You don't own that place any more.";
            if (!FybCommon.FortifyApi.IsHost) return "Only the host can sell properties.";

            // The quote is taken before anything is removed, because ClearOut destroys the
            // buildables Equipment is counted from.
            Quote q = Price(p, countStored: false);
            string name = q.Name;

            // Finish any laundering still running before the place goes.
            try
            {
                Business biz = p.TryCast<Business>();
                if (biz?.LaunderingOperations != null)
                {
                    // The loop walks a copy, so changes CompleteOperation makes to the business's
                    // own list don't disturb the walk.
                    System.Collections.Generic.List<Il2CppScheduleOne.Property.LaunderingOperation> batches =
                        new System.Collections.Generic.List<Il2CppScheduleOne.Property.LaunderingOperation>();
                    for (int i = 0; i < biz.LaunderingOperations.Count; i++)
                        if (biz.LaunderingOperations[i] != null) batches.Add(biz.LaunderingOperations[i]);
                    foreach (Il2CppScheduleOne.Property.LaunderingOperation batch in batches)
                    {
                        try { biz.CompleteOperation(batch); }
                        catch (Exception e) { Warn("Laundering: " + e.Message); }
                    }
                }
            }
            catch { }

            // Order matters: workers and fittings go while the place is still owned, and only then
            // is it unowned.
            int heads = LetWorkersGo(p);
            int pieces = ClearOut(p);
            Unown(p);

            try
            {
                // pieces counts what was actually destroyed, but the amount paid is still the
                // quote's Total. A failed removal does not lower the payment.
                string reason = pieces > 0 ? $"{name} and {pieces} piece(s) of equipment" : name;
                Money.CreateOnlineTransaction("Sold " + name, q.Total, 1f, reason);
            }
            catch (Exception e) { Warn("Couldn't pay for " + name + ": " + e.Message); }

            string code = null; try { code = p.PropertyCode; } catch { }
            // The code is stored once even if the same place is sold again after being bought
            // back.
            if (!string.IsNullOrEmpty(code) && !Sold.Contains(code)) Sold.Add(code);

            Log($"Sold {name} for ${q.Total:N0} (${q.Price:N0} for the place, ${q.Equipment:N0} for {pieces} piece(s) of equipment). {heads} worker(s) let go.");
            try { FybCommon.FortifyApi.Notify("Property sold", $"{name}: ${q.Total:N0} paid into your bank account."); } catch { }
            return $"Sold {name}. ${q.Total:N0} went into your bank account.";
        }

        /// <summary>Sends the place's employees on their way.</summary>
        private static int LetWorkersGo(Property p)
        {
            int count = 0;
            try
            {
                List<Il2CppScheduleOne.Employees.Employee> people = new List<Il2CppScheduleOne.Employees.Employee>();
                // Employees are copied first, so firing them can't alter the list being walked.
                Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Employees.Employee> all = p.Employees;
                for (int i = 0; all != null && i < all.Count; i++)
                    if (all[i] != null) people.Add(all[i]);

                foreach (Il2CppScheduleOne.Employees.Employee e in people)
                {
                    // SendFire is tried first and Fire only if it throws. A worker counts only
                    // when one of them succeeds.
                    try { e.SendFire(); count++; }
                    catch { try { e.Fire(); count++; } catch (Exception ex) { Warn("Couldn't let a worker go: " + ex.Message); } }
                }
            }
            catch { }
            return count;
        }

        /// <summary>Removes the place's fixtures.</summary>
        private static int ClearOut(Property p)
        {
            int count = 0;
            try
            {
                List<Il2CppScheduleOne.EntityFramework.BuildableItem> items = new List<Il2CppScheduleOne.EntityFramework.BuildableItem>();
                Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> all = p.BuildableItems;
                for (int i = 0; all != null && i < all.Count; i++)
                    if (all[i] != null && !all[i].IsDestroyed) items.Add(all[i]);

                foreach (Il2CppScheduleOne.EntityFramework.BuildableItem item in items)
                {
                    // Only pieces whose Destroy call returns normally are counted.
                    try { item.Destroy(); count++; }
                    catch (Exception e) { Warn("Couldn't remove a piece of equipment: " + e.Message); }
                }
            }
            catch { }
            return count;
        }

        /// <summary>
        /// Hands the place back to the estate agent: the ownership lists, the for-sale sign, the
        /// listing poster, the map marker and the ownership variable all say it is for sale.
        /// </summary>
        private static void Unown(Property p)
        {
            try
            {
                // The ownership flag is cleared directly on its backing field.
                p._IsOwned_k__BackingField = false;
            }
            catch (Exception e) { Warn("Ownership: " + e.Message); }

            try
            {
                // The place moves from the owned list to the unowned list, and is never added
                // twice.
                Property.OwnedProperties.Remove(p);
                if (!Property.UnownedProperties.Contains(p)) Property.UnownedProperties.Add(p);
            }
            catch { }

            try
            {
                Business biz = p.TryCast<Business>();
                if (biz != null)
                {
                    Business.OwnedBusinesses.Remove(biz);
                    if (!Business.UnownedBusinesses.Contains(biz)) Business.UnownedBusinesses.Add(biz);
                }
            }
            catch { }

            try { if (p.ForSaleSign != null) p.ForSaleSign.SetActive(true); } catch { }
            try { if (p.ListingPoster != null) p.ListingPoster.gameObject.SetActive(true); } catch { }

            // The map marker copies how another unowned place shows its own.
            try
            {
                if (p.PoI != null)
                {
                    // With no other unowned place to copy from, the marker ends up hidden but
                    // enabled.
                    bool active = false, usable = true;
                    Il2CppSystem.Collections.Generic.List<Property> unowned = Property.UnownedProperties;
                    for (int i = 0; unowned != null && i < unowned.Count; i++)
                    {
                        Property other = unowned[i];
                        // The first other unowned place that has a marker sets both values.
                        if (other == null || other == p || other.PoI == null) continue;
                        active = other.PoI.gameObject.activeSelf;
                        usable = other.PoI.enabled;
                        break;
                    }
                    p.PoI.gameObject.SetActive(active);
                    p.PoI.enabled = usable;
                }
            }
            catch { }
            try
            {
                string ownedVariable = p.IsOwnedVariable;
                Il2CppScheduleOne.Variables.VariableDatabase database = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Variables.VariableDatabase>.Instance;
                if (database != null && !string.IsNullOrEmpty(ownedVariable))
                    database.SetVariableValue(ownedVariable, "false", true);
            }
            catch { }

            // The place is marked as changed.
            try { p.HasChanged = true; } catch { }
        }

        /// <summary>Start of a profile: places sold before go back on the market.</summary>
        public static void Loaded()
        {
            // Clearing first keeps codes from a previous profile out of this one.
            Sold.Clear();

            try
            {
                string saved = FybCommon.FortifyApi.GetData(DataKey);
                if (!string.IsNullOrEmpty(saved))
                {
                    System.Collections.Generic.List<string> codes =
                        System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(saved);
                    // A missing or empty entry leaves the list empty. A parse error is only warned
                    // about, and the list stays empty.
                    if (codes != null) Sold.AddRange(codes);
                }
            }
            catch (Exception e) { Warn("Couldn't read the sold list: " + e.Message); }

            int kept = 0;
            // Any listed place the save still marks as owned is stripped and unowned again. No
            // payment is made here. Unknown or already unowned codes stay in the list untouched.
            foreach (string code in Sold.ToArray())
            {
                Property p = ByCode(code);
                if (p == null || !p.IsOwned) continue;
                LetWorkersGo(p);
                ClearOut(p);
                Unown(p);
                kept++;
            }
            if (kept > 0) Log("Kept " + kept + " sold place(s) on the market.");

            _ready = true;
            // The first bought-back check runs 3 seconds after loading.
            _nextCheck = Time.unscaledTime + 3f;
        }

        /// <summary>Remember the list in the profile.</summary>
        public static void Saving()
        {
            try
            {
                // Written as a JSON array of property codes; failures are ignored silently.
                FybCommon.FortifyApi.SetData(DataKey, System.Text.Json.JsonSerializer.Serialize(Sold));
            }
            catch { }
        }

        /// <summary>Back to the main menu.</summary>
        public static void Reset()
        {
            // Clears the list and the ready flag, so nothing runs again until the next Loaded.
            Sold.Clear();
            _ready = false;
            RealtyApp.Close();
        }

        /// <summary>
        /// Every frame the app and the cars are looked after; once a second any sold place the
        /// player owns again is dropped from the list.
        /// </summary>
        public static void Update()
        {
            if (!_ready) return;
            RealtyApp.Tick();
            try { Cars.Update(); } catch { }
            // The app and car requests run every frame; the list check waits for its timer and is
            // skipped while the list is empty.
            if (Time.unscaledTime < _nextCheck || Sold.Count == 0) return;
            _nextCheck = Time.unscaledTime + 1f;
            // The loop walks backwards, so RemoveAt doesn't skip the entry after a removed one. A
            // place bought back is dropped here, so the next Loaded leaves it owned.
            for (int i = Sold.Count - 1; i >= 0; i--)
            {
                Property p = ByCode(Sold[i]);
                if (p != null && p.IsOwned)
                {
                    Log(Name(p) + " is yours again.");
                    Sold.RemoveAt(i);
                }
            }
        }

        /// <summary>What a sale is worth in full, before any of it is paid out.</summary>
        public sealed class Quote
        {
            public Property Prop;
            public string Name;
            /// <summary>What was paid for the place.</summary>
            public float Paid;
            /// <summary>
            /// Price and Equipment are already scaled by the share; Laundering is the sum of the
            /// amounts of the running operations.
            /// </summary>
            public float Price, Equipment, Laundering;
            public int Items, Workers, Stored;
            /// <summary>
            /// Total is what Sell pays. Laundering is left out, because Sell completes those
            /// operations instead of paying for them.
            /// </summary>
            public float Total => Price + Equipment;
        }
    }
}
