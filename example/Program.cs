// The start: hosts (no argument) or joins a host on this machine ("client"); the address and port are the
// settings BELVEVEX_ADDRESS and BELVEVEX_PORT (default 127.0.0.1 and 7777). Frames run at 60 a second; each line
// of standard input is one step: key names held together for one frame, then let go ("F8", "K J H G"),
// "hold KEYS SECONDS", "wait SECONDS", "turn DEGREES" (the mouse's yaw: the game camera and the local player turn
// about the vertical axis), "status" or "quit"; "#" starts a comment. At the end of input it quits.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace BelveVex.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool client = args.Length > 0 && args[0] == "client";
            string address = Environment.GetEnvironmentVariable("BELVEVEX_ADDRESS") ?? "127.0.0.1";
            ushort port = ushort.Parse(Environment.GetEnvironmentVariable("BELVEVEX_PORT") ?? "7777");
            GameScene scene = GameScene.Start(!client, address, port);
            Console.WriteLine("[Example] " + (client ? "joined " : "hosting on ") + address + ":" + port + " as client " + scene.Network.LocalClientId);

            BlockingCollection<string> lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            Stopwatch clock = Stopwatch.StartNew();
            long frame = 0;
            KeyCode[] none = new KeyCode[0];
            Queue<KeyCode[]> frames = new Queue<KeyCode[]>();
            while (true)
            {
                while (frames.Count == 0 && lines.TryTake(out string line))
                {
                    string[] words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    string verb = words[0].ToLowerInvariant();
                    if (verb == "quit") return 0;
                    if (verb == "status")
                    {
                        foreach (string s in scene.Status()) Console.WriteLine(s);
                        continue;
                    }
                    if (verb == "turn" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float degrees))
                    {
                        scene.Camera.transform.rotation = Quaternion.Euler(0f, degrees, 0f) * scene.Camera.transform.rotation;
                        scene.LocalPlayer.transform.rotation = Quaternion.Euler(0f, degrees, 0f) * scene.LocalPlayer.transform.rotation;
                        continue;
                    }
                    bool timed = verb == "hold" || verb == "wait";
                    string[] keyNames = timed ? words.Skip(1).Take(words.Length - 2).ToArray() : words;
                    float seconds = 0f;
                    if ((timed && !float.TryParse(words.Last(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) ||
                        !keyNames.All(k => Enum.TryParse(k, true, out KeyCode _)))
                    {
                        Console.WriteLine("? " + line);
                        continue;
                    }
                    KeyCode[] keys = keyNames.Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                    int count = timed ? Math.Max(1, (int)Math.Round(seconds / GameScene.FrameTime)) : 1;
                    for (int i = 0; i < count; i++) frames.Enqueue(keys);
                    if (!timed) frames.Enqueue(none); // let go, so that the same keys on the next line are pressed again
                }
                if (frames.Count == 0 && lines.IsCompleted) return 0;

                scene.Frame(frames.Count > 0 ? frames.Dequeue() : none);
                frame++;
                int ahead = (int)(frame * GameScene.FrameTime * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }
    }
}
