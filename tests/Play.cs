/*
 * Runs the host example in a new temporary folder and captures all Console output, so tests can
 * read the full log or just what one Run call printed. Console.Out is process-wide, so the
 * assembly attribute runs tests one at a time.
 */
using System;
using System.IO;
using MarkLoans.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarkLoans.Tests
{
    /// <summary>A game folder and the host example run in it, with what it prints.</summary>
    sealed class Play : IDisposable
    {
        readonly StringWriter output = new StringWriter(); readonly TextWriter console = Console.Out;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "markloans-" + Guid.NewGuid().ToString("N"));
        Host host;
        public string Save => Path.Combine(Folder, "saves", "save.json");
        public string Log => output.ToString();
        public Play(string config = null) { Start(config); }
        public void Start(string config = null)
        {
            // The config is written before the host starts so the plug-in reads it instead of
            // writing defaults.
            if (config != null) { Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config")); File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "local.markloans.cfg"), config); }
            Console.SetOut(output); host = new Host(Folder);
        }
        /// <summary>Runs the actions and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            // Keeping the length so far lets Run return only the new output.
            int start = output.ToString().Length;
            foreach (string line in lines) host.Run(line);
            return output.ToString().Substring(start);
        }
        /// <summary>
        /// After quit, Start can begin a new host in the same folder, with its save.
        /// </summary>
        public void Stop() { host?.Run("quit"); host = null; }
        public void Dispose() { Stop(); Console.SetOut(console); Directory.Delete(Folder, true); }
    }
}
