/*
 * Parses the command line into host or join, a port and a config folder, and starts a Session. It
 * then drives the session from one loop. A background thread queues lines from standard input,
 * while the main loop runs fixed frames paced against a stopwatch and takes a queued command only
 * after the session's wait time has passed. The loop ends on quit, or when input is closed and the
 * last wait is over, and then shuts the network down.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- --host PORT | --join PORT [--config DIR]
    /// Runs frames in real time and reads one command a line from standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool? host = null;
            int port = 0;
            string config = Path.Combine("BepInEx", "config");
            // Arguments are read in pairs, so a trailing flag with no value is ignored. When both
            // --host and --join appear, the later one wins, and a port that is not a number makes
            // int.Parse throw.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--host" || args[i] == "--join")
                {
                    host = args[i] == "--host";
                    port = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--config") config = args[i + 1];
            }
            if (host == null)
            {
                Console.Error.WriteLine("usage: Example --host PORT | --join PORT [--config DIR]");
                return 2;
            }

            Session session = Session.Start(host.Value, port, config, Console.Out);
            if (session == null)
            {
                Console.Error.WriteLine($"Could not connect to 127.0.0.1:{port}.");
                return 1;
            }

            var commands = new BlockingCollection<string>();
            // IsBackground means a ReadLine that is still waiting cannot keep the process alive
            // after Main returns. CompleteAdding at end of input is what lets the loop see
            // IsCompleted and stop.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            // Frames keep pace with the wall clock; a command runs between frames once any wait is over.
            var clock = Stopwatch.StartNew();
            double simulated = 0;
            while (true)
            {
                if (Time.realtimeSinceStartup >= session.WaitUntil && commands.TryTake(out string command))
                {
                    if (!session.Execute(command)) break;
                    continue;
                }
                if (commands.IsCompleted && Time.realtimeSinceStartup >= session.WaitUntil) break;
                // simulated counts the frame time run so far. While it is ahead of the stopwatch
                // the loop naps 2 ms, so after 1 s of wall time about 60 frames have run.
                if (simulated > clock.Elapsed.TotalSeconds)
                {
                    Thread.Sleep(2);
                    continue;
                }
                session.Frame();
                simulated += Session.FrameTime;
            }
            Unity.Netcode.NetworkManager.Singleton.Shutdown();
            return 0;
        }
    }
}
