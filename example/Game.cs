/*
 * Drives a test session from typed text: Load registers the plug-in types with the chainloader,
 * Open starts a fresh lobby and rebuilds the scene, and Run turns one line into an action on the
 * Scene helpers, the terminal, StartOfRound or a plug-in's static state. In this file frames
 * advance only in Wait, so commands that must let the game react call it. Load must run before
 * Open, because Open and many commands ask Chainloader which plug-ins are present, and Open before
 * Run, which reads NetworkManager.Singleton and Scene.Round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using ModMenu;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    // Plays the game around the plug-in: loads the plug-ins the way BepInEx does, opens a lobby
    // and turns typed commands into what players do.
    public static class Game
    {
        /// <summary>
        /// Printed by Run's default case, so an unknown command and one whose guard fails both show
        /// this text, for example credits typed on a client or menu without the mod-menu plug-in.
        /// </summary>
        public const string Usage = @"Commands:
  terminal <words>       type into the terminal (BUY BOUNTY, CONFIRM, INFO BOUNTY, CONTRACTS, ...)
  credits <n>            the host sets the group credits
  land <moon> [seed]     land on a moon (experimentation, assurance, gordion)
  bring <item> [value]   the host carries scrap aboard;  heavy [value]: a Heavy Scrap item
  scan <creature>        scan a creature
  clock <HH:MM>          set the day's clock
  vault | vault open     today's safe is there | its gate opens
  hull | wall            NewShip swaps the hull | the board's wall is taken away
  leave | leave auto     take off (lever | automatic leave)
  wait <seconds>         let the game run
  menu | menu <label> | menu <label> = <value>
  board | save | quit";

        // Frames run in real time, so messages between players flow while the game waits.
        public static bool RealTime;
        /// <summary>
        /// Wait rounds up to whole frames of this length: Wait(0.12f) runs three frames, 0.15 s.
        /// </summary>
        const float Step = 0.05f;

        /// <summary>
        /// Chainloader loads in the order given, so LethalLib always comes first and BountyBoard
        /// last. Each of the five optional plug-ins is left out when its short name is in without.
        /// The names are compared exactly, so HEAVY would not drop Heavy Scrap.
        /// </summary>
        public static void Load(ICollection<string> without)
        {
            var plugins = new List<Type> { typeof(LethalLib.Plugin) };
            if (!without.Contains("modmenu")) plugins.Add(typeof(ModMenuPlugin));
            if (!without.Contains("heavy")) plugins.Add(typeof(HeavyScrap.HeavyScrapPlugin));
            if (!without.Contains("vault")) plugins.Add(typeof(Vault.VaultPlugin));
            if (!without.Contains("newship")) plugins.Add(typeof(NewShip.NewShipPlugin));
            if (!without.Contains("dawnlib")) plugins.Add(typeof(Dawn.DawnPlugin));
            plugins.Add(typeof(BountyBoard.Plugin));
            Chainloader.Load(plugins.ToArray());
        }

        static bool Has(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

        // A fresh lobby: the old one left, the scene built anew, the network started.
        public static void Open(bool host, int port)
        {
            NetworkManager.Singleton?.Shutdown();
            SceneManager.LoadScene("SampleSceneRelay");
            Vault.Puzzle.Current = null;
            var nm = new NetworkManager { Port = port };
            if (host) nm.StartHost(); else nm.StartClient();
            // The scene is built after the network has started. Whether Heavy Scrap is loaded
            // decides if the Steel beam scrap exists for the heavy command.
            Scene.Build(Has("zenlebex.lethalcompany.heavyscrap"));
            // Joining takes a moment, long enough for the plug-ins to see the new lobby.
            Wait(1f);
        }

        public static void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += Step)
            {
                Frame.Step(Step);
                if (RealTime) Thread.Sleep((int)(Step * 1000));
            }
        }

        static void Say(string s) => Console.WriteLine(s);

        public static void Run(string line)
        {
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            string rest = string.Join(" ", w.Skip(1)).ToLowerInvariant();
            // A trailing number: a seed or a value.
            bool number = int.TryParse(w[^1], out int n) && w.Length > 1;
            // number needs a second word, so a bare command is never its own value, and TryParse
            // leaves n at 0 when the last word is not a number. 'bring large axle 45' gives name
            // 'large axle' and n 45; 'bring large axle' gives the same name with number false and
            // n 0.
            string name = number ? string.Join(" ", w.Skip(1).SkipLast(1)).ToLowerInvariant() : rest;
            var sor = Scene.Round;
            bool host = NetworkManager.Singleton.IsServer;
            switch (w[0].ToLowerInvariant())
            {
                case "terminal" when w.Length > 1:
                    Say(Scene.Terminal.Submit(rest));
                    Say($"(credits: ${Scene.Terminal.groupCredits})");
                    break;
                case "credits" when host && number:
                    Scene.Terminal.SyncGroupCreditsClientRpc(n, 0);
                    Say($"Credits: ${n}");
                    break;
                case "land" when host && w.Length > 1:
                    // Moons match by a substring of the lower-cased name, and the first match
                    // wins, so 'land exp' finds 41 Experimentation. A lone number is taken as the
                    // seed and leaves name empty, which every name contains, so 'land 220' lands
                    // on the first moon with seed 220.
                    var moon = sor.levels.FirstOrDefault(l => l.PlanetName.ToLowerInvariant().Contains(name));
                    if (moon == null) { Say("No such moon."); break; }
                    if (!sor.inShipPhase) { Say("The ship isn't in orbit."); break; }
                    sor.ChangeLevel(moon.levelID);
                    // Both seed fields must be set before StartGame reads them. 'land assurance
                    // 1234' lands with seed 1234; without a number, StartGame draws a random seed.
                    sor.overrideRandomSeed = number;
                    sor.overrideSeedNumber = n;
                    sor.StartGame();
                    break;
                case "bring" when host && w.Length > 1:
                    // Unlike land, items match the whole lower-cased name, so 'bring large' finds
                    // nothing; the value defaults to 30.
                    var item = Scene.FindItem(name);
                    if (item == null) { Say("No such scrap."); break; }
                    Scene.Bring(item, number ? n : 30);
                    Say($"A {item.itemName} (${(number ? n : 30)}) is aboard.");
                    break;
                case "heavy" when host && Has("zenlebex.lethalcompany.heavyscrap"):
                    Scene.Bring(Scene.FindItem("steel beam"), number ? n : 60);
                    Say("A Heavy Scrap item is aboard.");
                    break;
                case "scan" when w.Length > 1:
                    var enemy = Scene.FindEnemy(rest);
                    if (enemy == null) { Say("No such creature."); break; }
                    // A new creature is built only to hand its child scan node to the HUD, as a
                    // scan would, and is then destroyed, leaving the EnemyType's prefab untouched.
                    var creature = Scene.Creature(enemy);
                    HUDManager.Instance.AssignNodeToUIElement(creature.GetComponentInChildren<ScanNodeProperties>());
                    UnityEngine.Object.Destroy(creature);
                    break;
                case "clock" when w.Length == 2 && TimeSpan.TryParse(w[1], out var clock):
                    // The code treats 360 minutes (06:00) as 0 and divides by the minutes in
                    // numberOfHours hours. With 18 hours, 12:00 gives (720 − 360) / 1080 ≈ 0.333;
                    // a time before 06:00 gives a negative value, which is not clamped.
                    TimeOfDay.Instance.normalizedTimeOfDay = ((float)clock.TotalMinutes - 360f) / (60f * TimeOfDay.Instance.numberOfHours);
                    Say($"The clock shows {clock:hh\\:mm}.");
                    break;
                case "vault" when Has("zenlebex.lethalcompany.vault") && (w.Length == 1 || rest == "open"):
                    // A snapshot is made only when none exists or it was made for another map
                    // seed. A repeated vault on the same day therefore keeps its gate state, and
                    // Tile is always 7.
                    if (Vault.Puzzle.Current?.Seed != sor.randomMapSeed) Vault.Puzzle.Current = new Vault.Snapshot { Seed = sor.randomMapSeed, Tile = 7 };
                    if (rest == "open") Vault.Puzzle.Current.Door = Vault.Gate.Open;
                    Say(rest == "open" ? "The Vault's gate opens." : "Today's safe is there.");
                    break;
                case "hull" when Has("zenlebex.lethalcompany.newship"):
                    UnityEngine.Object.Destroy(NewShip.Applier.Instance);
                    NewShip.Applier.Instance = new GameObject("NewShip.Hull");
                    Say("NewShip swapped the hull.");
                    break;
                case "wall":
                    var b = GameObject.Find("BountyBoard.Board");
                    // The ray starts 0.5 m in front of the board and runs 1 m back through it, on
                    // the Room layer only and ignoring triggers, so it finds the ship wall behind
                    // the board. A board more than 0.5 m from any wall reports none.
                    if (b == null || !Physics.Raycast(b.transform.position + b.transform.forward * 0.5f, -b.transform.forward, out var hit, 1f,
                        LayerMask.GetMask("Room"), QueryTriggerInteraction.Ignore)) { Say("No board on a wall."); break; }
                    UnityEngine.Object.Destroy(hit.collider.gameObject);
                    Say($"{hit.collider.name} is taken away.");
                    break;
                case "leave" when host && (w.Length == 1 || rest == "auto"):
                    if (!sor.shipHasLanded) { Say("The ship isn't landed."); break; }
                    if (rest == "auto") sor.ShipLeaveAutomatically(); else sor.ShipLeave();
                    // The take-off takes a while before the ship has left.
                    Wait(2f);
                    sor.ShipHasLeft();
                    break;
                case "wait" when w.Length == 2 && float.TryParse(w[1], out var seconds):
                    Wait(seconds);
                    break;
                case "menu" when Has("zenlebex.lethalcompany.modmenu"):
                    Menu(line.Trim().Substring(4).Trim());
                    break;
                case "board":
                    Board();
                    break;
                case "save" when host:
                    GameNetworkManager.Instance.SaveGame();
                    break;
                default:
                    Say(Usage);
                    break;
            }
        }

        /// <summary>
        /// An empty argument lists every row. Text with '=' sets the row labelled left of the first
        /// '=' to the text right of it, so 'a = b=c' sets a to 'b=c'. Any other text presses the
        /// button with that label.
        /// </summary>
        static void Menu(string what)
        {
            if (what == "")
            {
                foreach (var r in MenuApi.Rows)
                    Say($"{(r.Tuning ? "[tuning] " : "")}{r.Label}{(r.Entry != null ? " = " + r.Entry.BoxedValue : " (button)")}{(r.Restricted ? " (host)" : "")}{(r.Tooltip != null ? ": " + r.Tooltip : "")}");
                return;
            }
            int eq = what.IndexOf('=');
            Say(eq < 0 ? MenuApi.Press(what) : MenuApi.Set(what.Substring(0, eq).Trim(), what.Substring(eq + 1).Trim()));
        }

        static void Board()
        {
            var b = GameObject.Find("BountyBoard.Board");
            if (b == null) { Say("No board on the wall."); return; }
            var ship = Scene.Round.elevatorTransform;
            Say($"The board hangs at {ship.InverseTransformPoint(b.transform.position)} in the ship, facing {ship.InverseTransformDirection(b.transform.forward)}.");
            foreach (var r in b.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "Header" || r.name.StartsWith("Card")))
            {
                var face = r.sharedMaterial.GetTexture("_BaseColorMap") as Texture2D;
                Say($"  {r.name}: {(face?.Texts?.Count > 0 ? string.Join(" | ", face.Texts) : "(plain paper)")}");
            }
        }
    }
}
