using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ModDispatch;
using Xunit;

// The programs keep settings in process-wide places (XDG_DATA_HOME, Console, PATH), so tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObnoRel.Tests
{
    /// <summary>
    /// A scratch folder that also holds the programs' LocalApplicationData (Mono reads it from
    /// XDG_DATA_HOME on every call), a mods folder for the dispatch stand-in, and a served copy.
    /// </summary>
    public sealed class Scratch : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "obnorel-test-" + Guid.NewGuid().ToString("N"));
        private ModDispatchServer server;

        public Scratch()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", At("data"));
        }

        public string At(string rel)
        {
            return Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public string Write(string rel, string text)
        {
            string full = At(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        public string ConfigPath { get { return At("data/Programs/ObnoRel/launcher-config.json"); } }

        /// <summary>Writes launcher-config.json with the given game's install folder.</summary>
        public void WriteConfig(string game, string installDir)
        {
            Write("data/Programs/ObnoRel/launcher-config.json",
                "{\"serverUrl\":\"http://127.0.0.1:1\",\"selectedGame\":\"" + game + "\",\"customGamePaths\":{\"" + game + "\":\"" + installDir + "\"}}");
        }

        /// <summary>Starts the mod dispatch stand-in on the scratch "mods" folder; returns its URL.</summary>
        public string Serve()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new ModDispatchServer(At("mods"), port);
            server.Start();
            return server.BaseUrl;
        }

        /// <summary>A file of the repository, found by walking up from the test's output folder.</summary>
        public static string RepoFile(string rel)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ObnoRel.sln"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, rel);
        }

        /// <summary>Runs a program's Main and returns its exit code and what it printed.</summary>
        public static int Run(Func<string[], int> main, out string output, params string[] args)
        {
            var sw = new StringWriter();
            TextWriter oldOut = Console.Out, oldErr = Console.Error;
            Console.SetOut(sw);
            Console.SetError(sw);
            try { return main(args); }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
                output = sw.ToString();
            }
        }

        public void Dispose()
        {
            if (server != null) server.Dispose();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
