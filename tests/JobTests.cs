/*
 * Each test drives the example game through the inherited Run, Buy and other helpers, and checks
 * the board's behaviour only through the text the game prints: terminal replies, board contents as
 * a camera carries them, audio lines and tips. Several tests start a second example process,
 * either as a client that joins the in-process host on Port or as a separate host, and talk to it
 * through its standard input and output. Credits read from the output give the money checks, with
 * 800 as the balance after Buy.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Example;
using ModMenu;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace Tests
{
    // One test a job, through the example's game.
    public class JobTests : Lobby
    {
        // The example started as its own process, the way a player starts it.
        static Process Example(string args) => Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Game).Assembly.Location}\" {args}")
            { RedirectStandardInput = true, RedirectStandardOutput = true });

        /// <summary>
        /// The mod must have loaded without any error line and registered its Price row with the
        /// menu.
        /// </summary>
        [Fact]
        public void Load()
        {
            Assert.Contains("[Info   :Bounty Board] Bounty Board 0.1.0 loaded.", LoadLog);
            Assert.DoesNotContain("[Error", LoadLog);
            Assert.Contains(MenuApi.Rows, r => r.Label == "Price");
        }

        [Fact]
        public void StoreSellsTheBoardAtItsPrice()
        {
            // The first purchase is expected to fail at $200 and the later Buy to succeed, leaving
            // 800 credits.
            Assert.Contains("A cork board", Run("terminal info bounty"));
            var refused = Run("terminal buy bounty", "terminal confirm");
            Assert.Contains("Total cost of item: $200.", refused);
            Assert.Contains("You could not afford", refused);
            var bought = Buy();
            Assert.Contains("Ordered the Bounty Board", bought);
            Assert.Equal(800, Credits(bought));
        }

        [Fact]
        public void PriceIsClampedAndAppliedAtOnce()
        {
            // Asking for 9000 is held at 5000, and the next order already uses the new price
            // without a reload.
            Assert.Contains("Price = 5000", Run("menu Price = 9000"));
            Assert.Contains("Total cost of item: $5000.", Run("terminal buy bounty"));
        }

        [Fact]
        public void PinIsTheSameForTheSameSeedAndFollowsTheSettings()
        {
            Buy();
            // Pinned picks the board's pinned text out of the log, so the same seed, 1234, must
            // pin the same contracts again after Reopen and a second Buy.
            var first = Pinned(Run("land experimentation 1234", "vault", "wait 2"));
            Assert.Contains("VAULT JOB", first);
            Reopen();
            Buy();
            Assert.Equal(first, Pinned(Run("land experimentation 1234", "vault", "wait 2")));
            // With contract scans switched off, no SPECIMEN card is pinned. No vault is set up on
            // this landing, so no VAULT card is pinned either.
            var off = Pinned(Run("leave", "menu Scan contracts = false", "land assurance 77", "wait 2"));
            Assert.DoesNotContain("SPECIMEN", off);
            Assert.DoesNotContain("VAULT", off);
            // Landing on gordion must pin nothing, so the board's text is empty.
            Assert.Equal("", Pinned(Run("leave", "land gordion", "wait 2")));
        }

        [Fact]
        public void TallyPaysNewScrapAndTheVault()
        {
            Buy();
            // The first register, worth 50, is brought before landing, and only the 40 register
            // brought after landing counts toward the order of 2.
            var log = Run("bring cash register 50", "land experimentation 1234", "vault", "wait 2", "bring cash register 40", "wait 1.5");
            Assert.Contains("Bring 2 Cash registers", log);
            Assert.DoesNotContain("COLLECTION ORDER PAID", log);
            log = Run("bring cash register 45", "vault open", "wait 1.5", "terminal contracts");
            // The order pays 40 + 45 = 85, which leaves out the register brought before landing.
            // Opening the vault pays 120, so credits end at 800 + 85 + 120 = 1005.
            Assert.Contains("COLLECTION ORDER PAID $85 (2 / 2 aboard)", log);
            Assert.Contains("VAULT JOB PAID $120 (open)", log);
            Assert.Equal(800 + 85 + 120, Credits(log));
        }

        [Fact]
        public void ScanPaysOnTheMoonOnly()
        {
            Buy();
            // Pinning from orbit gives three contracts, but a scan made before landing must not
            // pay the specimen contract.
            var orbit = Run("menu Pin new contracts now");
            Assert.Contains("pinned 3 contracts", orbit);
            foreach (var creature in new[] { "hoarding bug", "snare flea", "manticoil" })
                Assert.DoesNotContain("SPECIMEN SCAN PAID", Run("scan " + creature));
            Run("land experimentation 1234", "vault", "wait 2");
            var paid = Run("scan hoarding bug");
            Assert.Contains("SPECIMEN SCAN PAID $60 (scanned)", paid);
        }

        [Fact]
        public void TakeOffSettlesEarlyAndVoidsTheRest()
        {
            Buy();
            // Two axles worth 200 + 150 = 350 meet the $350 target before the deadline. The
            // departure pays $105, and the contracts still open are voided on take-off.
            var log = Run("land experimentation 1", "wait 2", "clock 12:00", "bring large axle 200", "bring large axle 150", "wait 1.5", "leave");
            Assert.Contains("Take off before 5:00 PM with $350", log);
            Assert.Contains("EARLY DEPARTURE PAID $105 ($350 / $350 aboard)", log);
            Assert.Contains("SPECIMEN SCAN VOID", log);
            Assert.Contains("HEAVY HAUL VOID", log);
            // At 15:30 the 3:00 PM deadline has already passed, so the early departure is void.
            log = Run("land experimentation 4", "clock 15:30", "wait 2");
            Assert.Contains("Take off before 3:00 PM", log);
            Assert.Contains("EARLY DEPARTURE VOID", log);
            // 300 aboard is more than the 190 needed, yet the automatic departure is expected to
            // void the contract.
            log = Run("leave", "clock 12:00", "land experimentation 6", "wait 2", "bring large axle 300", "leave auto");
            Assert.Contains("Take off before 2:00 PM with $190", log);
            Assert.Contains("EARLY DEPARTURE VOID ($300 / $190 aboard)", log);
        }

        [Fact]
        public void TerminalListsTheBoard()
        {
            Assert.Contains("The Bounty Board isn't aboard.", Run("terminal contracts"));
            Buy();
            Assert.Contains("No contracts pinned.", Run("terminal contracts"));
            var list = Run("land experimentation 1234", "vault", "wait 2", "terminal contracts");
            Assert.Contains("Contracts for 41 Experimentation:", list);
            // The expected listing shows the card's exact layout: a star, the title, two spaces
            // and the reward, then the task and the state in brackets, each on a line indented by
            // two spaces.
            Assert.Contains("* VAULT JOB  $120\n  Open the Vault on this moon.\n  [still sealed]", list);
        }

        [Fact]
        public void BoardHangsOnAClearWallAndMoves()
        {
            var log = Buy() + Run("board");
            // The board's texts appear in order, separated by " | ", and the paper texture's name
            // is shown in brackets.
            Assert.Contains("board on the wall facing (0.00, 0.00, 1.00), 2.5 m clear", log);
            Assert.Contains("Header: [BountyBoard.paper] | COMPANY BOUNTIES | contracts are pinned when you land", log);
            log = Run("land experimentation 1234", "vault", "wait 2", "board");
            Assert.Contains("Card1: [BountyBoard.paper] | THE COMPANY  -  CONTRACT | VAULT JOB | Open the Vault on this moon. | still sealed | REWARD | $120", log);
            // Removing the wall makes the board move to another wall after the wait, so it ends up
            // facing -x.
            log = Run("wall", "wait 8", "board");
            Assert.Contains("the board's wall is gone", log);
            Assert.Contains("facing (-1.00, 0.00, 0.00)", log);
            // A rebuild destroys the old board's material copies.
            var old = Array.ConvertAll(BountyBoard.Board.Root.GetComponentsInChildren<UnityEngine.MeshRenderer>(), r => r.sharedMaterial);
            // The materials are captured before the hull change. The check uses == rather than
            // Assert.Null so that UnityEngine.Object's equality operator decides, under which a
            // destroyed object equals null.
            Assert.Contains("hull changed", Run("hull", "wait 3"));
            Assert.All(old, m => Assert.True(m == null));
        }

        [Fact]
        public void FeedbackStampsChimesAndTips()
        {
            Buy();
            Run("land experimentation 1234", "vault", "wait 2");
            var paid = Run("menu Stamp contract 1 PAID", "wait 1");
            // These are the base levels, stamp 0.90 and chime 0.80, at a Volume of 1.
            Assert.Contains("[Audio] BountyBoard_stamp at volume 0.90", paid);
            Assert.Contains("[Audio] BountyBoard_chime at volume 0.80", paid);
            Assert.Contains("[Tip] CONTRACT PAID: COLLECTION ORDER: +$85", paid);
            // A settled card is never stamped again, whatever is sent after it.
            var again = Run("menu Stamp contract 1 PAID", "menu Find the board's wall again", "wait 1");
            Assert.Contains("contract 1 is already PAID", again);
            Assert.DoesNotContain("[Audio]", again);
            var quiet = Run("menu Pay-out tips = false", "menu Volume = 0.5", "menu Stamp contract 2 PAID", "leave");
            // With Volume at 0.5, the stamp plays at 0.90 × 0.5 = 0.45.
            Assert.Contains("[Audio] BountyBoard_stamp at volume 0.45", quiet);
            Assert.DoesNotContain("[Tip]", quiet);
            Assert.Contains("[Tip] CONTRACT VOID: SPECIMEN SCAN", Run("menu Pay-out tips = true", "land experimentation 4", "wait 2", "leave"));
        }

        [Fact]
        public void SyncGivesAClientTheBoardAndTakesItsScan()
        {
            // The client process runs on its own clock, so the host has to run in real time for
            // the two to keep pace.
            Game.RealTime = true;
            Buy();
            Run("land experimentation 1234", "vault", "wait 2");
            // The client joins the in-process host on Port.
            var client = Example($"client --port {Port}");
            var seen = new StringBuilder();
            // OutputDataReceived fires on another thread, so each write to seen takes the lock.
            client.OutputDataReceived += (_, e) => { lock (seen) seen.AppendLine(e.Data); };
            client.BeginOutputReadLine();
            string Until(string what)
            {
                // Each round advances the host by 0.1 s while the client's output is watched, for
                // up to 300 rounds. After that, the text is returned even if the wanted string
                // never appeared, and the assertion reports the failure.
                for (int i = 0; i < 300 && !seen.ToString().Contains(what); i++) Run("wait 0.1");
                lock (seen) return seen.ToString();
            }
            try
            {
                client.StandardInput.WriteLine("wait 3");
                client.StandardInput.WriteLine("board");
                Assert.Contains("Card2: [BountyBoard.paper] | THE COMPANY  -  CONTRACT | SPECIMEN SCAN | Scan a Hoarding bug", Until("Card2"));
                client.StandardInput.WriteLine("scan hoarding bug");
                var log = Until("BountyBoard_chime");
                Assert.Contains("[Tip] CONTRACT PAID: SPECIMEN SCAN: +$60", log);
                Assert.Contains("[Audio] BountyBoard_stamp", log);
                client.StandardInput.WriteLine("terminal contracts");
                // 800 after the purchase plus the $60 scan the client made gives 860.
                Assert.Contains("(credits: $860)", Until("(credits:"));
                Run("menu Price = 300", "wait 1");
                client.StandardInput.WriteLine("terminal buy bounty");
                // A price change made on the host must reach the client's terminal.
                Assert.Contains("Total cost of item: $300.", Until("$300"));
                // A state in another board format is dropped.
                using (var w = new FastBufferWriter(8, Allocator.Temp))
                {
                    w.WriteValueSafe((byte)2);
                    // The first byte the state message carries is the board format, so 2 differs
                    // from the client's format 1.
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("BountyBoard.State", 1, w);
                }
                Assert.Contains("the host has another version of the mod (board format 2, ours 1)", Until("another version"));
            }
            finally
            {
                // Killing the client in finally keeps a failed assertion from leaving the process
                // running.
                client.Kill();
            }
        }

        [Fact]
        public void MenuButtonsAndTheirReasons()
        {
            Assert.Contains("disabled: no contract there", Run("menu Stamp contract 3 PAID"));
            Assert.Contains("disabled: unlock the board first", Run("menu Pin new contracts now"));
            Assert.Contains("disabled: unlock the board first", Run("menu Find the board's wall again"));
            var free = Run("menu Unlock the board (free)", "terminal contracts");
            Assert.Contains("the board is aboard", free);
            // The free unlock costs nothing, so the balance stays at 60.
            Assert.Equal(60, Credits(free));
            Assert.Contains("disabled: already aboard", Run("menu Unlock the board (free)"));
            Assert.Contains("pinned 3 contracts for 41 Experimentation", Run("menu Pin new contracts now"));
            Assert.Contains("contract 3 paid $", Run("menu Stamp contract 3 PAID"));
            Assert.Contains("board on the wall facing", Run("menu Find the board's wall again"));
            // Leaving for the main menu puts the game outside a lobby, which disables the unlock
            // again.
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
            Assert.Contains("disabled: join a lobby first", Run("menu Unlock the board (free)"));
        }

        [Fact]
        public void RunsWithoutTheSoftDependencies()
        {
            // The host runs on Port + 5000, so it stays off the port of the in-process host.
            var p = Example($"host --port {Port + 5000} --without heavy,vault,newship,modmenu,dawnlib");
            // The script ends with quit, so the process exits and the output stream can end.
            p.StandardInput.Write("credits 1000\nterminal buy bounty\nterminal confirm\nheavy\nvault\nland experimentation 1\nwait 2\nsave\nquit\n");
            // Reading the output to the end before WaitForExit keeps a full pipe from blocking the
            // child.
            var log = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Contains("Bounty Board 0.1.0 loaded.", log);
            Assert.Contains("pinned 3 contracts", log);
            Assert.DoesNotContain("HEAVY", log);
            Assert.DoesNotContain("VAULT", log);
            Assert.Contains("Game saved.", log);
        }

        [Fact]
        public void DawnLibSaveGoesThrough()
        {
            var log = Buy() + Run("save");
            // DawnLib's failure is logged, and the game save still completes without an error.
            Assert.Contains("DawnLib's upgrade save failed", log);
            Assert.Contains("Game saved.", log);
            Assert.DoesNotContain("Error while saving", log);
        }

        [Fact]
        public void VerboseLogShowsTheProbeAndProgress()
        {
            // With the verbose log off, neither the wall probe nor the progress line for the first
            // axle (1 / 3) appears.
            var quiet = Buy() + Run("land experimentation 4242", "wait 2", "bring large axle 40", "wait 1.5");
            Assert.DoesNotContain("wall probe", quiet);
            Assert.DoesNotContain("COLLECTION ORDER: 1 / 3 aboard", quiet);
            var log = Run("menu Verbose log = true", "bring large axle 40", "wait 1.5", "menu Find the board's wall again", "hull", "wait 8");
            // The second axle gives 2 of 3, which shows the progress kept counting while the
            // verbose log was off.
            Assert.Contains("Bounty Board: COLLECTION ORDER: 2 / 3 aboard", log);
            Assert.Contains("Bounty Board: wall probe: ", log);
            Assert.Contains("Bounty Board: board up at ship", log);
        }
    }
}
