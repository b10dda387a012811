/*
 * Runs the example as a client in a child dotnet process that joins this test's host scene and
 * follows a script fed on its standard input. The host keeps stepping its own frames until the
 * client exits or 60 seconds pass. It then checks what the host recorded for client 1 and what the
 * client printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BelveVex.Example;
using Xunit;

namespace BelveVex.Tests
{
    // Host and client in separate processes: this test hosts, the example joins with keys on its standard input.
    public class NetworkTests : SceneTest
    {
        [Fact]
        public void TwoProcesses_HostAndClientSeeEachOthersSkinAndTheHostTheClientsMusicAndHit()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" client")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // The client learns the port from this variable, so it reaches the free port this
            // test's scene listens on.
            start.Environment["BELVEVEX_PORT"] = Scene.Network.ConnectionPort.ToString();
            StringBuilder clientOutput = new StringBuilder();
            using (Process client = Process.Start(start))
            {
                // Output lines arrive on another thread, so appends are locked; subscribing before
                // BeginOutputReadLine keeps the first lines from being missed.
                client.OutputDataReceived += (s, e) => { lock (clientOutput) clientOutput.AppendLine(e.Data); };
                client.BeginOutputReadLine();
                client.StandardInput.Write("wait 1\nR\nwait 1\nN\nwait 1\nstatus\n");
                // Closing input marks the end of the script.
                client.StandardInput.Close();
                Stopwatch clock = Stopwatch.StartNew();
                // The host scene advances only through Scene.Frame, so it must keep stepping while
                // the client runs; sleeping one FrameTime per step paces frames near real time.
                while (!client.HasExited && clock.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Scene.Frame();
                    Thread.Sleep((int)(GameScene.FrameTime * 1000));
                }
                // A client still running after 60 seconds fails here, before any results are
                // checked.
                Assert.True(client.HasExited);
            }

            PlayerNetworking remote = Scene.Players.Find(p => p.OwnerClientId == 1);
            Assert.Equal(1, BrarerixPlugin.GetPlayerSkinMode(1));
            Assert.Equal("CustomSkin_1_1", Model(remote).name);
            Assert.False(BrarerixPlugin.GetPlayerMusicEnabled(1));
            // Enemy 1 dropped from 100 to 60 after the client's hit, while enemy 0 stayed at 100.
            Assert.Equal(60f, Scene.Enemies[1].healthBase.currentHealth);
            Assert.Equal(100f, Scene.Enemies[0].healthBase.currentHealth);
            Assert.Contains("CustomSkin_1_1: plays 'brarerix_punch_impact'", clientOutput.ToString());
            Assert.Contains("player 0: mode 1, music on, model CustomSkin_1_0", clientOutput.ToString());
        }
    }
}
