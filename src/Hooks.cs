/*
 * Init runs once from Plugin.Awake and caches what later queries need: a flag for whether Heavy
 * Scrap is loaded, four reflected fields of the Vault mod's puzzle, and a delegate bound to
 * NewShip's Applier.Instance getter. Later calls touch only these cached handles. IsHeavy and
 * IsHeavyItem walk a type's base chain. VaultToday and VaultOpen read the current snapshot. Hull
 * invokes the delegate. Failures while reading are caught and reported as false or null, so
 * callers treat them as "not there".
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BountyBoard
{
    // Soft dependencies, resolved by reflection so the mod still loads without them: Heavy
    // Scrap (a grabbable whose type chains to HeavyCargo), the Vault mod (today's safe,
    // and whether its gate is open), NewShip (the hull).
    internal static class Hooks
    {
        internal const string HeavyGuid = "zenlebex.lethalcompany.heavyscrap";
        internal const string VaultGuid = "zenlebex.lethalcompany.vault";
        internal const string NewShipGuid = "zenlebex.lethalcompany.newship";

        internal static bool HeavyLoaded => _heavyLoaded;
        static bool _heavyLoaded;

        /// <summary>
        /// Current is read as a static field (GetValue(null)); Seed, Tile and Door are read from
        /// the snapshot object it returns.
        /// </summary>
        static FieldInfo _vaultCurrent, _vaultSeed, _vaultTile, _vaultDoor;
        static Func<GameObject> _hull;

        internal static void Init(Harmony harmony)
        {
            _heavyLoaded = Chainloader.PluginInfos.ContainsKey(HeavyGuid);
            if (Chainloader.PluginInfos.TryGetValue(VaultGuid, out BepInEx.PluginInfo vault))
            {
                var t = vault.Instance.GetType().Assembly.GetType("Vault.Puzzle");
                var s = vault.Instance.GetType().Assembly.GetType("Vault.Snapshot");
                _vaultCurrent = t != null ? AccessTools.Field(t, "Current") : null;
                _vaultSeed = s != null ? AccessTools.Field(s, "Seed") : null;
                _vaultTile = s != null ? AccessTools.Field(s, "Tile") : null;
                _vaultDoor = s != null ? AccessTools.Field(s, "Door") : null;
                // Seed is optional: if it is missing, VaultSnapshot skips its day check. Clearing
                // only _vaultCurrent is enough to turn every Vault query off, because
                // VaultSnapshot tests it first.
                if (_vaultCurrent == null || _vaultTile == null || _vaultDoor == null)
                {
                    _vaultCurrent = null;
                    Plugin.Log.LogWarning("Bounty Board: couldn't read the Vault mod's state; no Vault contracts.");
                }
            }
            if (Chainloader.PluginInfos.TryGetValue(NewShipGuid, out BepInEx.PluginInfo newShip))
            {
                var applier = newShip.Instance.GetType().Assembly.GetType("NewShip.Applier");
                var mi = applier != null ? AccessTools.PropertyGetter(applier, "Instance") : null;
                // Binding the getter once here lets Hull make a plain delegate call instead of
                // reflecting on every read.
                if (mi != null) _hull = (Func<GameObject>)mi.CreateDelegate(typeof(Func<GameObject>));
            }
        }

        static bool IsHeavyType(Type t)
        {
            // Matching is by type name, so no compile-time reference to Heavy Scrap is needed. A
            // subclass of HeavyCargo matches one step up the chain, while ordinary scrap climbs to
            // GrabbableObject and stops with false.
            for (; t != null && t != typeof(GrabbableObject); t = t.BaseType)
                if (t.Name == "HeavyCargo") return true;
            return false;
        }

        internal static bool IsHeavy(GrabbableObject g)
            => HeavyLoaded && g != null && IsHeavyType(g.GetType());

        internal static bool IsHeavyItem(Item it)
        {
            // Reads the GrabbableObject on the item's spawn prefab, so an Item can be classified
            // before any instance of it exists.
            if (!HeavyLoaded || it == null || it.spawnPrefab == null) return false;
            var g = it.spawnPrefab.GetComponent<GrabbableObject>();
            return g != null && IsHeavyType(g.GetType());
        }

        static object VaultSnapshot()
        {
            if (_vaultCurrent == null) return null;
            var snap = _vaultCurrent.GetValue(null);
            if (snap == null) return null;
            var m = StartOfRound.Instance;
            // A snapshot whose Seed differs from this round's randomMapSeed belongs to another day
            // and is treated as absent. With no Seed field or no StartOfRound, the check is
            // skipped.
            if (_vaultSeed != null && m != null && (int)_vaultSeed.GetValue(snap) != m.randomMapSeed) return null;
            return snap;
        }

        // Whether today carries a safe at all (the Vault mod knows)
        internal static bool VaultToday()
        {
            try
            {
                var snap = VaultSnapshot();
                // A negative Tile counts as no safe today. Convert.ToInt32 accepts whatever
                // numeric type the field holds.
                return snap != null && Convert.ToInt32(_vaultTile.GetValue(snap)) >= 0;
            }
            catch (Exception) { return false; }
        }

        // Whether that safe's gate is open right now
        internal static bool VaultOpen()
        {
            try
            {
                var snap = VaultSnapshot();
                // Door is compared by its text form, so a value whose name is Open matches without
                // the Vault types being referenced.
                return snap != null && Convert.ToInt32(_vaultTile.GetValue(snap)) >= 0
                    && _vaultDoor.GetValue(snap)?.ToString() == "Open";
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Invoked on every read, with nothing cached. It gives null when NewShip is absent or when
        /// its getter throws.
        /// </summary>
        internal static GameObject Hull { get { try { return _hull?.Invoke(); } catch (Exception) { return null; } } }
    }
}
