// The start: hosts (no argument) or joins a host on this machine ("client"); the address and port are the
// settings BELVEVEX_ADDRESS and BELVEVEX_PORT (default 127.0.0.1 and 7777). Frames run at 60 a second; each line
// of standard input is one step: key names held together for one frame ("F8", "K J H G"), "hold KEYS SECONDS",
// "wait SECONDS", "status" or "quit"; "#" starts a comment. At the end of input it quits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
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
            KeyCode[] keys = new KeyCode[0];
            int framesLeft = 0;
            while (true)
            {
                while (framesLeft == 0 && lines.TryTake(out string line))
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
                    bool timed = verb == "hold" || verb == "wait";
                    string[] keyNames = verb == "hold" ? words.Skip(1).Take(words.Length - 2).ToArray() : (verb == "wait" ? new string[0] : words);
                    float seconds = timed && words.Length > 1 && float.TryParse(words.Last(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s2) ? s2 : 0f;
                    if (!keyNames.All(k => Enum.TryParse(k, true, out KeyCode _)))
                    {
                        Console.WriteLine("? " + line);
                        continue;
                    }
                    keys = keyNames.Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                    framesLeft = timed ? Math.Max(1, (int)Math.Round(seconds / GameScene.FrameTime)) : 1;
                }
                if (framesLeft == 0 && lines.IsCompleted) return 0;

                scene.Frame(framesLeft > 0 ? keys : new KeyCode[0]);
                if (framesLeft > 0) framesLeft--;
                frame++;
                int ahead = (int)(frame * GameScene.FrameTime * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }
    }
}
