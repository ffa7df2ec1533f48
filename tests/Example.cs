/*
 * Runs the example program as a child process so that each run starts with fresh plug-in state.
 * Example starts `dotnet example.dll --game <folder>`, sends commands on standard input, and
 * collects standard output lines through an event that runs on another thread, which is why every
 * read of the collected lines takes a lock. Finish closes input and waits for the child to exit,
 * while ShowsPage polls with `show` to follow a running host. Game builds a throwaway game folder
 * of fake page files plus config sections. FreePort picks a loopback port for host and client
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TutorialClipboardPages.Tests
{
    /// <summary>
    /// One run of the example in its own process, so the plug-in's static state is never shared.
    /// </summary>
    internal sealed class Example : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Filled by the OutputDataReceived handler on a thread-pool thread, so Output and the
        /// handler both lock this list.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public Example(string game, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // The example's path is taken from beside the test assembly; ArgumentList quotes each
            // entry, so game folders with spaces still pass as one argument.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--game", game }.Concat(args))
                start.ArgumentList.Add(arg);

            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) =>
            {
                // A null Data marks the end of the output stream, so it is not stored as a line.
                if (e.Data != null)
                    lock (lines) lines.Add(e.Data);
            };
            // Without this call the OutputDataReceived event never fires, and unread output could
            // fill the pipe and stall the child.
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        public static string Run(string game, params string[] commands) => Run(game, new string[0], commands);

        public static string Run(string game, string[] args, params string[] commands)
        {
            using Example example = new Example(game, args);
            return example.Finish(commands);
        }

        /// <summary>
        /// The blocks that `show` printed, each starting with its "page N (raw M)" line.
        /// </summary>
        public static string[] Shows(string output) => output.Split("\npage ").Skip(1).Select(block => "page " + block).ToArray();

        public void Send(params string[] commands)
        {
            foreach (string command in commands)
                process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        public string Finish(params string[] commands)
        {
            Send(commands);
            // Closing standard input ends the command stream; Send must not be called after this.
            process.StandardInput.Close();
            // After a timed wait succeeds, the parameterless WaitForExit also waits for the
            // asynchronous output handlers to finish, so Output holds the last lines. On a
            // 30-second timeout the partial output is returned and Dispose kills the child.
            if (process.WaitForExit(30000))
                process.WaitForExit();
            return Output;
        }

        /// <summary>
        /// Sends `show` until its page line reads as expected, for up to ten seconds.
        /// </summary>
        public bool ShowsPage(string pageLine)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                // Counting `show` blocks before sending lets the inner loop tell when this
                // request's reply has arrived rather than reading an older block.
                int before = Shows(Output).Length;
                Send("show");
                while (Shows(Output).Length == before && clock.Elapsed < TimeSpan.FromSeconds(10))
                    Thread.Sleep(20);

                // Matching pageLine plus a newline keeps "page 1 (raw 1)" from matching a block
                // that starts "page 1 (raw 10)".
                if (Shows(Output).LastOrDefault()?.StartsWith(pageLine + "\n") == true)
                    return true;
                // Pauses between attempts so a change still spreading through the host has time to
                // show up.
                Thread.Sleep(200);
            }

            return false;
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped at once
            // so that another process can bind the port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The child may still be running if Finish was never called or timed out.
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// A temporary game folder with page files in BepInEx/plugins/TutorialClipboardPages and
    /// settings edited into the plug-in's .cfg.
    /// </summary>
    internal static class Game
    {
        public static string Create(params string[] pageFiles) => CreateIn("BepInEx/plugins/TutorialClipboardPages", pageFiles);

        public static string CreateIn(string folder, params string[] pageFiles)
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets its own folder
            // under the temp path.
            string game = Path.Combine(Path.GetTempPath(), "clipboard-game-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(game);
            AddPages(game, folder, pageFiles);
            return game;
        }

        public static void AddPages(string game, string folder, params string[] pageFiles)
        {
            Directory.CreateDirectory(Path.Combine(game, folder));
            foreach (string file in pageFiles)
                File.WriteAllBytes(Path.Combine(game, folder, file), file.EndsWith(".mp4") ? Mp4 : Png);
        }

        public static string ConfigPath(string game) => Path.Combine(game, "BepInEx", "config", "BrabeZo.TutorialClipboardPages.cfg");

        public static void Configure(string game, string section, string line)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(game)));
            // Each call appends a fresh section header, so two settings in one section give two
            // headers with the same name.
            File.AppendAllText(ConfigPath(game), $"[{section}]\n{line}\n");
        }

        /// <summary>
        /// A PNG's signature and IHDR chunk, for a 900x1260 image.
        /// </summary>
        private static readonly byte[] Png =
        {
            137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
            0, 0, 3, 132, 0, 0, 4, 236, 8, 6, 0, 0, 0, 0, 0, 0, 0
        };

        /// <summary>
        /// The start of an MP4 file with one audio track's handler box.
        /// </summary>
        private static readonly byte[] Mp4 = System.Text.Encoding.ASCII.GetBytes("\0\0\0\x18" + "ftypisom\0\0\0\0isom\0\0\0\x21hdlr\0\0\0\0\0\0\0\0soun\0\0\0\0");
    }
}
