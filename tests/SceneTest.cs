/*
 * Base fixture for the scene tests. The constructor captures the console, resets the engine and
 * every static plugin field the tests touch, then starts a host scene on a free loopback port;
 * Dispose resets and restores the console. Test parallelisation is off because all of this is
 * process-wide state. The helpers choose modes through simulated keys, call the plugin's private
 * message handlers by reflection, and add peers that announce their mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BelveVex.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelveVex.Tests
{
    // Each test gets the example's scene anew, hosting alone on a free port, with the console captured.
    public abstract class SceneTest : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can restore the real console.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected readonly GameScene Scene;

        protected SceneTest()
        {
            Console.SetOut(Output);
            Engine.Reset();
            BrarerixPlugin.localSkinMode = 1;
            BrarerixPlugin.localMusicEnabled = true;
            BrarerixPlugin.secretSkinsUnlocked = false;
            BrarerixPlugin.playersSkinMode.Clear();
            BrarerixPlugin.playersMusicEnabled.Clear();
            // A private static flag, reset by reflection so the prefab list is logged again in
            // each test.
            typeof(BrarerixPlugin).GetField("loggedAllAiPrefabs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Scene = GameScene.Start(true, "127.0.0.1", FreePort());
        }

        public void Dispose()
        {
            Engine.Reset();
            Console.SetOut(console);
        }

        public static ushort FreePort()
        {
            // Port 0 lets the system pick a free port, which is released at once so the scene can
            // bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ushort port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        protected PlayerNetworking Local => Scene.LocalPlayer;
        protected GameEntityBase Enemy => Scene.Enemies[0];
        protected GameObject Model(PlayerNetworking player) => GameScene.Model(player);
        protected Animator ModelAnimator(PlayerNetworking player) => (Animator)Model(player).GetComponentInChildren(typeof(Animator), true);
        protected Rigidbody Controller(PlayerNetworking player) => (Rigidbody)player.transform.Find("Controller").GetComponent(typeof(Rigidbody));
        protected BrarerixGnomeVisualHandler Handler(PlayerNetworking player) => player.GetComponent<BrarerixGnomeVisualHandler>();

        /// <summary>
        /// Counts output lines that contain the text.
        /// </summary>
        protected int Count(string text) => Output.ToString().Split('\n').Count(l => l.Contains(text));

        // Picks a mode as a player would: the secret skins unlocked, then the mode's key.
        protected void Wear(int mode)
        {
            // Modes 2 and up are keyed only after the unlock chord.
            if (mode >= 2 && !BrarerixPlugin.secretSkinsUnlocked) Scene.Frame(KeyCode.K, KeyCode.J, KeyCode.H, KeyCode.G);
            Scene.Frame();
            // Mode 1 uses F8, and mode n uses F1 + (8 − n): mode 2 maps to F7 and mode 5 to F4.
            KeyCode key = mode == 1 ? KeyCode.F8 : KeyCode.F1 + (8 - mode);
            if (BrarerixPlugin.localSkinMode != mode) Scene.Frame(key);
            Scene.Frame();
        }

        // A named message as the plug-in's handler gets it from sender.
        protected void Receive(string handler, ulong sender, Action<FastBufferWriter> write)
        {
            // 64 bytes hold every payload used here, and the writer is disposed after the call.
            using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
            {
                write(writer);
                // The handlers are private instance methods, called by name with the sender and a
                // reader over the written bytes.
                typeof(BrarerixPlugin).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Scene.Plugin, new object[] { sender, new FastBufferReader(writer, Allocator.Temp) });
            }
        }

        // A peer that joined: its player, wearing mode.
        protected PlayerNetworking Remote(ulong id, int mode)
        {
            PlayerNetworking player = Scene.AddPlayer(id);
            // The peer announces its own id and mode, and one frame lets the plugin apply it.
            Receive("OnSkinSyncReceived", id, w => { w.WriteValueSafe(id); w.WriteValueSafe(mode); });
            Scene.Frame();
            return player;
        }
    }
}
