/*
 * Builds, for each lobby, a small world for the plug-ins: a ship of box colliders on the Room
 * layer, empty fixture components at fixed spots inside it, a StartOfRound with three moons, a
 * terminal with four keywords, and the HUD, clock and network-manager singletons. Build fills the
 * static Round and Terminal fields that Game's commands read. It also refills the Enemies and
 * Items caches, which the moon definitions fill through Enemy and Scrap and FindEnemy and FindItem
 * search. Components whose fields must be in place before Awake are created on inactive objects
 * and switched on once filled.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace Example
{
    // The game's scene around the plug-in: the ship with its walls and fixtures, the terminal,
    // the HUD and the clock, and the moons with their creatures and scrap.
    internal static class Scene
    {
        internal static StartOfRound Round;
        internal static Terminal Terminal;

        internal static void Build(bool heavy)
        {
            // Clearing first means that lookups after a rebuild find only this build's assets,
            // never those of an earlier lobby.
            Enemies.Clear();
            Items.Clear();
            var ship = new GameObject("HangarShip").transform;
            ship.position = new Vector3(-8f, 1f, -14f);
            int room = LayerMask.NameToLayer("Room");
            // The inside is 10 m by 6 m and 4 m high.
            Box(ship, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(10.4f, 0.2f, 6.4f), room);
            Box(ship, "Ceiling", new Vector3(0f, 4.1f, 0f), new Vector3(10.4f, 0.2f, 6.4f), room);
            // Each wall is 0.2 m thick and centred 0.1 m outside the 10 × 6 × 4 m interior, so its
            // inner face lies on the interior's edge: WallBack at x 5.1 spans 5.0 to 5.2.
            Box(ship, "WallBack", new Vector3(5.1f, 2f, 0f), new Vector3(0.2f, 4f, 6f), room);
            Box(ship, "WallDoor", new Vector3(-5.1f, 2f, 0f), new Vector3(0.2f, 4f, 6f), room);
            Box(ship, "WallLeft", new Vector3(0f, 2f, 3.1f), new Vector3(10f, 4f, 0.2f), room);
            Box(ship, "WallRight", new Vector3(0f, 2f, -3.1f), new Vector3(10f, 4f, 0.2f), room);
            // The interior is a trigger on layer 0, so raycasts limited to the Room layer, or
            // ignoring triggers, pass through it.
            var inner = Box(ship, "ShipInnerRoomBounds", new Vector3(0f, 2f, 0f), new Vector3(10f, 4f, 6f), 0);
            inner.isTrigger = true;

            // The fixtures the board keeps clear of.
            Fixture<HangarShipDoor>(ship, "Door", new Vector3(-4.9f, 1.5f, 0f));
            // The terminal is created inactive, so its Awake, which registers its credits message,
            // runs only at the SetActive further down, after its nodes, screen and credits are
            // set.
            var terminal = Fixture<Terminal>(ship, "Terminal", new Vector3(3.5f, 1.2f, 2.7f), false);
            Box(terminal.transform, "TerminalTrigger", new Vector3(0f, 0f, -0.3f), new Vector3(1f, 1f, 0.4f), 0).isTrigger = true;
            terminal.gameObject.AddComponent<InteractTrigger>();
            Fixture<StartMatchLever>(ship, "Lever", new Vector3(-3.8f, 1.2f, 2.7f));
            Fixture<ItemCharger>(ship, "Charger", new Vector3(4.7f, 1.3f, -1f));
            Fixture<UnlockableSuit>(ship, "SuitRack", new Vector3(-4.7f, 1.5f, -2f));
            var lit = new Material(Shader.Find("HDRP/Lit")) { name = "ShipMetal" };
            var monitors = Fixture<ManualCameraRenderer>(ship, "MapScreen", new Vector3(0.5f, 2f, 2.9f));
            monitors.mesh = monitors.gameObject.AddComponent<MeshRenderer>();
            monitors.mesh.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Unlit")) { name = "Screen" }, lit };
            var security = Fixture<ManualCameraRenderer>(ship, "SecurityScreen", new Vector3(1.5f, 2f, 2.9f));
            security.mesh = security.gameObject.AddComponent<MeshRenderer>();
            var description = Fixture<TextMeshProUGUI>(ship, "LevelDescription", new Vector3(-0.7f, 2f, 2.9f));

            // The game's own upgrades come before any mod's.
            var unlockables = ScriptableObject.CreateInstance<UnlockablesList>();
            // Listed first, these two take unlockable IDs 0 and 1, so any upgrade added later gets
            // 2 or more.
            unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Loud horn", unlockableType = 1, maxNumber = 1 });
            unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Teleporter", unlockableType = 1, maxNumber = 1 });

            // Activated only once every field below is set, since its Awake sets Instance and
            // registers the purchase messages and the join callback.
            var sor = Inactive<StartOfRound>("StartOfRound");
            sor.elevatorTransform = ship;
            sor.shipInnerRoomBounds = inner;
            sor.mapScreen = monitors;
            sor.securityCameraScreen = security;
            sor.screenLevelDescription = description;
            sor.ship3DAudio = ship.gameObject.AddComponent<AudioSource>();
            sor.ship3DAudio.outputAudioMixerGroup = ScriptableObject.CreateInstance<AudioMixerGroup>();
            sor.unlockablesList = unlockables;
            sor.levels = Moons(heavy);
            sor.currentLevel = sor.levels[0];
            sor.gameObject.SetActive(true);
            Round = sor;

            terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            // Only buy and info are verbs, which need a noun after them; confirm and deny stand
            // alone. As built here, no keyword has nouns or a result, so every typed line gets an
            // error node until something adds them.
            terminal.terminalNodes.allKeywords = new[] { Word("buy", true), Word("info", true), Word("confirm", false), Word("deny", false) };
            terminal.screenText = terminal.gameObject.AddComponent<TMP_InputField>();
            terminal.screenText.text = "";
            terminal.groupCredits = 60;
            terminal.gameObject.SetActive(true);
            Terminal = terminal;

            // Each of these sets its static Instance in Awake, which runs as soon as the component
            // is added because the object is active.
            new GameObject("HUDManager").AddComponent<HUDManager>();
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.newship"))
                NewShip.Applier.Instance = new GameObject("NewShip.Hull");
        }

        static BoxCollider Box(Transform parent, string name, Vector3 at, Vector3 size, int layer)
        {
            var g = new GameObject(name) { layer = layer };
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            var b = g.AddComponent<BoxCollider>();
            b.size = size;
            return b;
        }

        static T Fixture<T>(Transform ship, string name, Vector3 at, bool active = true) where T : Component
        {
            var g = new GameObject(name);
            g.SetActive(active);
            g.transform.SetParent(ship, false);
            g.transform.localPosition = at;
            return g.AddComponent<T>();
        }

        // Fields are set before Awake, as a scene's objects have them.
        static T Inactive<T>(string name) where T : Component
        {
            var g = new GameObject(name);
            g.SetActive(false);
            return g.AddComponent<T>();
        }

        static TerminalKeyword Word(string word, bool verb)
        {
            var k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.word = word;
            k.isVerb = verb;
            return k;
        }

        /// <summary>
        /// The ids are 0, 1 and 3, not array positions. ChangeLevel finds a level by levelID, which
        /// is why land passes the matched moon's id.
        /// </summary>
        static SelectableLevel[] Moons(bool heavy)
        {
            var experimentation = Moon(0, "41 Experimentation",
                new[] { ("Hoarding bug", 40), ("Snare flea", 20) }, new[] { ("Manticoil", 30) },
                new[] { ("Large axle", 30), ("Cash register", 10), ("V-type engine", 20) });
            var assurance = Moon(1, "220 Assurance",
                new[] { ("Bracken", 10), ("Thumper", 25), ("Hoarding bug", 30) }, new[] { ("Hoarding bug", 15) },
                new[] { ("Bottles", 30), ("Gold bar", 5), ("Large axle", 20) });
            if (heavy)
                experimentation.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = Scrap("Steel beam", true), rarity = 15 });
            var company = Moon(3, "71 Gordion", new (string, int)[0], new (string, int)[0], new (string, int)[0]);
            // Gordion has no clock and spawns nothing, so its lists stay empty.
            company.planetHasTime = company.spawnEnemiesAndScrap = false;
            return new[] { experimentation, assurance, company };
        }

        /// <summary>
        /// Names go through Enemy and Scrap, so a name on several lists is one shared asset.
        /// Hoarding bug on Experimentation and twice on Assurance is one EnemyType, and Large axle
        /// is one Item. OutsideEnemies stays empty.
        /// </summary>
        static SelectableLevel Moon(int id, string name, (string, int)[] inside, (string, int)[] daytime, (string, int)[] scrap)
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.levelID = id;
            l.PlanetName = name;
            l.Enemies = inside.Select(e => new SpawnableEnemyWithRarity { enemyType = Enemy(e.Item1), rarity = e.Item2 }).ToList();
            l.DaytimeEnemies = daytime.Select(e => new SpawnableEnemyWithRarity { enemyType = Enemy(e.Item1), rarity = e.Item2 }).ToList();
            l.spawnableScrap = scrap.Select(s => new SpawnableItemWithRarity { spawnableItem = Scrap(s.Item1, false), rarity = s.Item2 }).ToList();
            return l;
        }

        static readonly Dictionary<string, EnemyType> Enemies = new Dictionary<string, EnemyType>();
        static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();

        static EnemyType Enemy(string name)
        {
            if (Enemies.TryGetValue(name, out var t)) return t;
            t = Enemies[name] = ScriptableObject.CreateInstance<EnemyType>();
            t.enemyName = name;
            t.enemyPrefab = Creature(t);
            // The prefab is kept inactive as a template; scan builds a separate creature with
            // Creature each time.
            t.enemyPrefab.SetActive(false);
            return t;
        }

        // A creature with its scan node.
        internal static GameObject Creature(EnemyType t)
        {
            var g = new GameObject(t.enemyName);
            g.AddComponent<EnemyAI>().enemyType = t;
            var node = new GameObject("ScanNode");
            node.transform.SetParent(g.transform, false);
            var p = node.AddComponent<ScanNodeProperties>();
            p.headerText = t.enemyName;
            p.nodeType = 1;
            return g;
        }

        static Item Scrap(string name, bool heavy)
        {
            if (Items.TryGetValue(name, out var it)) return it;
            it = Items[name] = ScriptableObject.CreateInstance<Item>();
            it.itemName = name;
            it.isScrap = true;
            it.spawnPrefab = new GameObject(name);
            it.spawnPrefab.SetActive(false);
            // The item's kind lives in the component on its inactive prefab, HeavyCargo or
            // GrabbableObject, which Bring copies by type. A cached item keeps the component it
            // was first made with, whatever later calls pass.
            it.spawnPrefab.AddComponent(heavy ? typeof(HeavyScrap.HeavyCargo) : typeof(GrabbableObject));
            return it;
        }

        /// <summary>
        /// Both expect a lower-cased name and compare it whole: 'hoarding bug' finds the creature,
        /// 'hoarding' does not.
        /// </summary>
        internal static EnemyType FindEnemy(string name) => Enemies.Values.FirstOrDefault(e => e.enemyName.ToLowerInvariant() == name);
        internal static Item FindItem(string name) => Items.Values.FirstOrDefault(i => i.itemName.ToLowerInvariant() == name);

        // A piece of scrap carried aboard.
        internal static GrabbableObject Bring(Item item, int value)
        {
            var g = new GameObject(item.itemName);
            g.transform.SetParent(Round.elevatorTransform, false);
            g.AddComponent<NetworkObject>();
            // A new component of the prefab component's own type is added, so heavy scrap brought
            // aboard is a HeavyCargo. The cast requires that type to derive from GrabbableObject.
            var o = (GrabbableObject)g.AddComponent(item.spawnPrefab.GetComponent<GrabbableObject>().GetType());
            o.itemProperties = item;
            o.scrapValue = value;
            o.isInShipRoom = o.isInElevator = true;
            return o;
        }

    }
}
