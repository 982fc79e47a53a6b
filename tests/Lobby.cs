using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using ModMenu;
using Unity.Netcode;
using Xunit;

// The plug-in keeps its state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The plug-ins loaded once through the stand-in Chainloader, as the example loads them; each
    // test opens a fresh lobby as host, with the settings back at their defaults, and reads what
    // the game printed.
    public abstract class Lobby : IDisposable
    {
        internal static readonly string LoadLog;
        static readonly Dictionary<ConfigEntryBase, object> Defaults;
        static int _port = 20000 + Environment.ProcessId % 2000 * 10;
        static readonly TextWriter Stdout = Console.Out;
        readonly StringWriter _out = new StringWriter();

        static Lobby()
        {
            var w = new StringWriter();
            Console.SetOut(w);
            Game.Load(Array.Empty<string>());
            LoadLog = w.ToString();
            Defaults = MenuApi.Rows.Where(r => r.Entry != null).ToDictionary(r => r.Entry, r => r.Entry.BoxedValue);
        }

        protected Lobby()
        {
            Console.SetOut(_out);
            Game.RealTime = false;
            Reopen();
        }

        protected int Port { get; private set; }

        protected void Reopen()
        {
            Game.Open(true, Port = ++_port);
            foreach (var d in Defaults) d.Key.BoxedValue = d.Value;
        }

        // Runs the example's commands and returns what they printed.
        protected string Run(params string[] lines)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (var l in lines) Game.Run(l);
            return _out.ToString().Substring(start);
        }

        protected string Buy() => Run("credits 1000", "terminal buy bounty", "terminal confirm", "wait 3");

        // The contracts pinned by a landing, as the log lists them.
        protected static string Pinned(string log) => Regex.Match(log, "pinned \\d contracts.*").Value;

        protected static int Credits(string log) => int.Parse(Regex.Matches(log, "credits: \\$(\\d+)").Last().Groups[1].Value);

        public void Dispose()
        {
            NetworkManager.Singleton?.Shutdown();
            Console.SetOut(Stdout);
        }
    }
}
