using System;
using System.Collections.Generic;
using S1API.Money;

namespace SellProperty
{
    /// <summary>
    /// Cars the player owns: a car can be sold for a share of what was paid for it, and the money
    /// goes into the bank account. Buying one stays with the base game's vehicle dealer.
    /// </summary>
    internal static class Cars
    {
        /// <summary>
        /// Guests send requests under this key and the host takes them under the same key, so both
        /// sides must use the same string.
        /// </summary>
        private const string RequestKey = "SellProperty_SellCar";

        /// <summary>
        /// Time before which the host does not look at guest requests again; Update moves it half a
        /// second ahead each time it looks.
        /// </summary>
        private static float _next;

        /// <summary>Every car the player owns.</summary>
        public static List<Il2CppScheduleOne.Vehicles.LandVehicle> Owned()
        {
            List<Il2CppScheduleOne.Vehicles.LandVehicle> list = new List<Il2CppScheduleOne.Vehicles.LandVehicle>();
            try
            {
                Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Vehicles.LandVehicle> owned = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Vehicles.VehicleManager>.Instance?.PlayerOwnedVehicles;
                for (int i = 0; owned != null && i < owned.Count; i++)
                {
                    Il2CppScheduleOne.Vehicles.LandVehicle v = owned[i];
                    // The game's list is copied without destroyed cars, cars not marked as player
                    // owned, and repeats, so each car appears once.
                    if (v != null && v.gameObject != null && v.IsPlayerOwned && !list.Contains(v)) list.Add(v);
                }
            }
            catch { }
            return list;
        }

        /// <summary>The GUID that names this car on every machine, or null.</summary>
        public static string IdOf(Il2CppScheduleOne.Vehicles.LandVehicle v)
        {
            try { return v.GUID.ToString(); }
            catch { return null; }
        }

        /// <summary>What a car stands for right now: what it cost, less the share the dealer keeps.</summary>
        public static CarQuote Price(Il2CppScheduleOne.Vehicles.LandVehicle v)
        {
            CarQuote q = new CarQuote { Veh = v, Id = IdOf(v) };
            try { q.Name = v.VehicleName; } catch { }
            if (string.IsNullOrEmpty(q.Name)) q.Name = "Your car";
            try { q.Paid = UnityEngine.Mathf.RoundToInt(v.VehiclePrice); } catch { }
            // The share is clamped to 0..1, so a sale never pays more than was paid or less than
            // nothing. With 12,000 paid and a share of 0.75 the price is 9,000.
            q.Price = UnityEngine.Mathf.RoundToInt(q.Paid * UnityEngine.Mathf.Clamp01(Realty.Share()));
            try { q.Occupied = v.IsOccupied; } catch { }
            try
            {
                // every filled slot of the trunk counts, at least one item each
                Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots = v.Storage?.ItemSlots;
                for (int i = 0; slots != null && i < slots.Count; i++)
                    if (slots[i]?.ItemInstance != null) q.Stored += Math.Max(1, slots[i].Quantity);
            }
            catch { }
            return q;
        }

        /// <summary>
        /// Sell a car. In single player or as host it is removed and paid for at once; as a guest
        /// the host is asked to sell it.
        /// </summary>
        public static string Sell(Il2CppScheduleOne.Vehicles.LandVehicle v)
        {
            if (v == null || v.gameObject == null) return "That car is gone already.";

            CarQuote q = Price(v);
            if (q.Occupied) return "Get everyone out of the " + q.Name + " first.";
            if (q.Stored > 0) return $"Empty the {q.Name}'s trunk first ({q.Stored} item(s) still inside).";

            if (FybCommon.FortifyApi.IsGuest)
            {
                // The host finds the car by this GUID, so without one there is nothing to send.
                if (q.Id == null) return "Couldn't sell that car.";
                FybCommon.FortifyApi.SendRequest(RequestKey, q.Id);
                return "Asked the host to sell the " + q.Name + ".";
            }

            return SellNow(v, q);
        }

        private static string SellNow(Il2CppScheduleOne.Vehicles.LandVehicle v, CarQuote q)
        {
            try
            {
                Il2CppScheduleOne.Vehicles.VehicleManager manager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Vehicles.VehicleManager>.Instance;
                // The car leaves the owned list before removal is tried, and is put back below if
                // every way of removing it fails.
                try { manager?.PlayerOwnedVehicles?.Remove(v); } catch { }

                bool gone = false;
                try
                {
                    v.DestroyVehicle();
                    gone = true;
                }
                catch (Exception e) { Realty.Warn("Car sale: " + e.Message); }

                if (!gone)
                {
                    // fall back to despawning it over the network
                    try
                    {
                        // Despawning is only tried on the server.
                        if (Il2CppFishNet.InstanceFinder.IsServer && v.NetworkObject != null)
                        {
                            Il2CppFishNet.InstanceFinder.ServerManager.Despawn(v.NetworkObject, (Il2CppSystem.Nullable<Il2CppFishNet.Object.DespawnType>)null);
                            gone = true;
                        }
                    }
                    catch (Exception e) { Realty.Warn("Car sale (despawn): " + e.Message); }
                }

                if (!gone)
                {
                    try { manager?.PlayerOwnedVehicles?.Add(v); } catch { }
                    return "Couldn't sell the " + q.Name + ".";
                }

                // The car leaves the full vehicle list only once it is actually gone.
                try { manager?.AllVehicles?.Remove(v); } catch { }
            }
            catch (Exception e) { return "Couldn't sell the " + q.Name + ": " + e.Message; }

            // The amount on the statement is the sale price and the reason is the car's name.
            try { Money.CreateOnlineTransaction("Sold " + q.Name, q.Price, 1f, "Sold your " + q.Name); }
            catch (Exception e) { Realty.Warn("Couldn't pay for the " + q.Name + ": " + e.Message); }

            Realty.Log($"Sold the {q.Name} for ${q.Price:N0}.");
            try { FybCommon.FortifyApi.Notify("Car sold", $"{q.Name}: ${q.Price:N0} paid into your bank account."); } catch { }
            return $"Sold the {q.Name}. ${q.Price:N0} went into your bank account.";
        }

        /// <summary>Host side: sell the cars guests ask to have sold.</summary>
        public static void Update()
        {
            // Guests never sell here; the host checks for requests at most twice a second.
            if (FybCommon.FortifyApi.IsGuest || UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + 0.5f;

            foreach (string raw in FybCommon.FortifyApi.TakeRequests(RequestKey))
            {
                // Owned() is rebuilt for each request, so a car sold by an earlier request in the
                // same batch is not found again.
                foreach (Il2CppScheduleOne.Vehicles.LandVehicle v in Owned())
                {
                    if (IdOf(v) != raw) continue;
                    CarQuote q = Price(v);
                    // The host checks again because the car may have been entered or loaded since
                    // the guest asked; such a request ends here without a sale.
                    if (q.Occupied || q.Stored != 0) break;
                    SellNow(v, q);
                    break;
                }
            }
        }

        public sealed class CarQuote
        {
            public Il2CppScheduleOne.Vehicles.LandVehicle Veh;
            public string Id;
            public string Name;
            public int Paid;
            public int Price;
            /// <summary>Items still in the trunk.</summary>
            public int Stored;
            public bool Occupied;
        }
    }
}
