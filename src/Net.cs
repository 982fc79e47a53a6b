/*
 * Register runs every second from Runner and does work only when the CustomMessagingManager
 * instance changes, which marks a new network session. It then resets session state and hooks up
 * three named messages. A client sends Hello once, with no payload, and Scan with an enemy name,
 * both to the server. The host answers Hello with the full state for that sender alone and passes
 * scans to Contracts.Scanned. Broadcast raises the revision and pushes state to every other
 * client. SendTo and Read must keep the same field order.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BountyBoard
{
    // The host rolls contracts and the store price and broadcasts both; a client says hello
    // on connect and takes what the host sends.
    internal static class Net
    {
        const string Hello = "BountyBoard.Hello";
        const string State = "BountyBoard.State";
        const string Scan = "BountyBoard.Scan";
        const byte Version = 1;

        /// <summary>
        /// Remembering the manager keeps handlers from being registered twice while one session
        /// lasts. _helloSent is cleared so a client greets each new host.
        /// </summary>
        static CustomMessagingManager _registeredOn;
        static bool _helloSent;

        internal static NetworkManager NM => NetworkManager.Singleton;
        internal static bool Online => NM != null && NM.IsListening && NM.CustomMessagingManager != null;
        internal static bool IsHost => Online && NM.IsServer;

        internal static void Register()
        {
            var nm = NM;
            if (nm == null || nm.CustomMessagingManager == null || _registeredOn == nm.CustomMessagingManager) return;
            _registeredOn = nm.CustomMessagingManager;
            _helloSent = false;
            Contracts.OnSessionStart();
            Board.OnSessionStart();
            Board.Remove();

            var cm = nm.CustomMessagingManager;
            // Only the client that said hello gets the state, not the whole lobby.
            cm.RegisterNamedMessageHandler(Hello, (sender, r) => { if (IsHost) SendTo(sender); });
            cm.RegisterNamedMessageHandler(Scan, (sender, r) =>
            {
                if (!IsHost) return;
                r.ReadValueSafe(out string enemy);
                Contracts.Scanned(enemy);
            });
            cm.RegisterNamedMessageHandler(State, (sender, r) =>
            {
                // The host keeps its own state and ignores State messages. A client applies the
                // price, hands the state to the board, then replaces Contracts.State wholesale. A
                // null from a version mismatch leaves everything as it was.
                if (IsHost) return;
                var st = Read(r, out int price);
                if (st == null) return;
                Store.ApplyPrice(price);
                Board.Received(st);
                Contracts.State = st;
            });
        }

        internal static void SayHello()
        {
            if (_helloSent || !Online || IsHost || !NM.IsConnectedClient) return;
            using (var w = new FastBufferWriter(8, Allocator.Temp))
            {
                // Client id 0 is the server. Nothing is written to the 8-byte buffer, so the
                // message name alone carries the meaning.
                NM.CustomMessagingManager.SendNamedMessage(Hello, 0UL, w);
                // The flag is set only once a send has happened. Calls made before the client is
                // connected return early and are retried a second later by Runner.
                _helloSent = true;
            }
        }

        internal static void SendScan(string enemy)
        {
            if (!Online || IsHost) return;
            // Starts at 256 bytes and may grow to 4096. A null name goes out as an empty string.
            using (var w = new FastBufferWriter(256, Allocator.Temp, 4096))
            {
                w.WriteValueSafe(enemy ?? "");
                NM.CustomMessagingManager.SendNamedMessage(Scan, 0UL, w);
            }
        }

        internal static void Broadcast()
        {
            if (!IsHost) return;
            var st = Contracts.State;
            // Rev is raised before sending, so every copy sent carries the new number. The host
            // updates its own board directly, and the loop below skips the server's id.
            st.Rev++;
            Board.Received(st);
            foreach (var cid in NM.ConnectedClientsIds)
                if (cid != NetworkManager.ServerClientId) SendTo(cid);
        }

        static void SendTo(ulong cid)
        {
            if (!IsHost) return;
            var st = Contracts.State;
            // The buffer can grow to 1 << 16 = 65536 bytes. Fragmented delivery lets a state
            // larger than one packet arrive whole and in order.
            using (var w = new FastBufferWriter(1024, Allocator.Temp, 1 << 16))
            {
                w.WriteValueSafe(Version);
                w.WriteValueSafe(Store.CurrentPrice);
                w.WriteValueSafe(st.Rev);
                w.WriteValueSafe(st.Day);
                w.WriteValueSafe(st.Moon ?? "");
                w.WriteValueSafe(st.HasSpot);
                w.WriteValueSafe(st.Pos);
                w.WriteValueSafe(st.Normal);
                // The card count and each card's Kind and State go as single bytes, and Read casts
                // them back to the enums.
                w.WriteValueSafe((byte)st.Cards.Count);
                foreach (var c in st.Cards)
                {
                    w.WriteValueSafe((byte)c.Kind);
                    w.WriteValueSafe((byte)c.State);
                    w.WriteValueSafe(c.Target ?? "");
                    w.WriteValueSafe(c.Need);
                    w.WriteValueSafe(c.Have);
                    w.WriteValueSafe(c.Reward);
                    w.WriteValueSafe(c.Deadline);
                }
                NM.CustomMessagingManager.SendNamedMessage(State, cid, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        static BoardState Read(FastBufferReader r, out int price)
        {
            price = 0;
            r.ReadValueSafe(out byte ver);
            // The version byte is read before anything else, so a host with another layout is not
            // parsed further. The price stays 0, but the handler drops it along with the null
            // state.
            if (ver != Version)
            {
                Plugin.Log.LogWarning($"Bounty Board: the host has another version of the mod (board format {ver}, ours {Version}).");
                return null;
            }
            var st = new BoardState();
            r.ReadValueSafe(out price);
            r.ReadValueSafe(out st.Rev);
            r.ReadValueSafe(out st.Day);
            r.ReadValueSafe(out st.Moon);
            r.ReadValueSafe(out st.HasSpot);
            r.ReadValueSafe(out st.Pos);
            r.ReadValueSafe(out st.Normal);
            r.ReadValueSafe(out byte n);
            for (int i = 0; i < n; i++)
            {
                var c = new Contract();
                r.ReadValueSafe(out byte k); c.Kind = (Kind)k;
                r.ReadValueSafe(out byte s); c.State = (CardState)s;
                // These reads must match SendTo field for field. Adding a field means changing
                // both and raising Version.
                r.ReadValueSafe(out c.Target);
                r.ReadValueSafe(out c.Need);
                r.ReadValueSafe(out c.Have);
                r.ReadValueSafe(out c.Reward);
                r.ReadValueSafe(out c.Deadline);
                st.Cards.Add(c);
            }
            return st;
        }
    }
}
