/*
 * Provides the two harnesses the tests drive. World keeps one in-process host session, created on
 * first use and shared by every test, and gives each test a freshly built, seeded round that can
 * roll only one effect. Because that session and the redirected console are shared, parallel tests
 * are turned off for the assembly. Peer starts the example as a separate dotnet process, feeds it
 * commands on standard input, and gathers its output lines on a background callback that WaitFor
 * and Status poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Example;
using GameNetcodeStuff;
using PoisonMysteryPizza;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>One host in this process, loaded as the example loads it; each test lands a fresh round.</summary>
    internal static class World
    {
        /// <summary>
        /// Receives both the console and the session's log, so a test can read everything the round
        /// printed.
        /// </summary>
        public static readonly StringWriter Log = new StringWriter();
        private static Session _session;

        public static Session Session
        {
            get
            {
                // The session is created on first access; console output is redirected before it
                // starts, so startup text lands in Log too, and its config goes to a unique
                // temporary folder.
                if (_session != null) return _session;
                Console.SetOut(Log);
                _session = Session.Start(true, 0, Path.Combine(Path.GetTempPath(), "pizza-tests-" + Guid.NewGuid()), Log);
                return _session;
            }
        }

        public static PlayerControllerB Local => Session.Local;

        /// <summary>A new landed round where only the given effect can be rolled.</summary>
        public static Session NewRound(PizzaEffect only)
        {
            Session s = Session;
            if (s.Round != null)
            {
                // Unloads the previous round and runs a tenth of a second, so the unload is
                // processed before the new round is built.
                EngineLoop.UnloadScene();
                s.Run(0.1f);
            }
            // Seeded, so each test rolls the same spots and values every run.
            UnityEngine.Random.InitState(7);
            s.BuildRound();
            s.Run(0.1f);
            // The weights are set after building, 1 on the chosen effect and 0 elsewhere, so
            // weighted picking can only return that effect.
            for (int i = 0; i < PizzaConfig.Weights.Length; i++) PizzaConfig.Weights[i].Value = i == (int)only ? 1 : 0;
            // Clearing the log leaves only this test's output for its assertions.
            Log.GetStringBuilder().Clear();
            return s;
        }

        /// <summary>Buys a pizza at the local player and picks it up.</summary>
        public static GrabbableObject BuyAndGrab()
        {
            Session.Execute("buy");
            // Each command gets 0.05 seconds of game time before the next one, and the result is
            // whatever the local player holds afterwards.
            Session.Run(0.05f);
            Session.Execute("grab");
            Session.Run(0.05f);
            return Local.currentlyHeldObjectServer;
        }

        public static void BuyAndEat()
        {
            BuyAndGrab();
            Session.Execute("eat");
            Session.Run(0.05f);
        }
    }

    /// <summary>The example started as its own process, driven through standard input.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public Peer(string role, int port, string configDir)
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var info = new ProcessStartInfo("dotnet", $"\"{exe}\" --{role} {port} --config \"{configDir}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            _process = Process.Start(info);
            // The output callback runs off the test thread, so every access to _lines takes the
            // same lock.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // Blocks until the process prints its ready line, or throws after the default 20
            // seconds.
            WaitFor(role == "host" ? "Hosting on port" : "Joined as client");
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released for the peers to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A config folder whose file rolls only the given effect, with extra lines.</summary>
        public static string Config(PizzaEffect only, params string[] extra)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pizza-peer-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            var lines = new List<string> { "[Effect chances]" };
            // Writes one Weight line per effect name, 1 for the chosen effect and 0 for the rest;
            // the extra lines follow and may open other sections.
            lines.AddRange(Enum.GetNames(typeof(PizzaEffect)).Select(n => $"{n}Weight = {(n == only.ToString() ? 1 : 0)}"));
            lines.AddRange(extra);
            File.WriteAllLines(Path.Combine(dir, Plugin.Guid + ".cfg"), lines);
            return dir;
        }

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for a line containing the text; returns every line so far.</summary>
        public string WaitFor(string text, int fromLine = 0, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                lock (_lines)
                {
                    // Only lines from fromLine on are searched and returned, so earlier output
                    // cannot end the wait.
                    if (_lines.Skip(fromLine).Any(l => l.Contains(text))) return string.Join("\n", _lines.Skip(fromLine));
                }
                Thread.Sleep(20);
            }
            // On timeout the message lists every line seen, to show what the process printed
            // instead.
            lock (_lines) throw new TimeoutException($"'{text}' not seen in:\n{string.Join("\n", _lines)}");
        }

        /// <summary>Runs the commands, then returns what status prints.</summary>
        public string Status(params string[] commands)
        {
            int from;
            // Counting the lines before sending keeps an earlier status block from ending this
            // wait, and the reply is cut from its last status at header.
            lock (_lines) from = _lines.Count;
            foreach (string c in commands) Send(c);
            Send("status");
            string output = WaitFor("end status", from);
            return output.Substring(output.LastIndexOf("status at", StringComparison.Ordinal));
        }

        public void Dispose()
        {
            try
            {
                Send("quit");
                // The process gets five seconds to quit on its own; if it has not exited, or the
                // quit cannot be written, it is killed.
                if (!_process.WaitForExit(5000)) _process.Kill();
            }
            catch (Exception)
            {
                _process.Kill();
            }
        }
    }
}
