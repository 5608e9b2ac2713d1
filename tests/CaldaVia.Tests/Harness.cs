using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using libPCSC;
using Xunit;

// one card on one reader at a time, and one CLI data/ folder
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaVia.Tests
{
    /// <summary>The built CaldaVia_CLI and VirtualCard executables, each in its own build folder.</summary>
    internal static class Build
    {
        /// <summary>
        /// The base directory ends with a separator, and trimming it makes Name the last folder
        /// rather than empty.
        /// </summary>
        private static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));

        private static readonly string Root = FindRoot(Output);

        /// <summary>
        /// The test build's configuration and framework folders (Parent.Name and Name) are reused,
        /// so the tests run executables built the same way.
        /// </summary>
        public static string Executable(string project, string name) =>
            Path.Combine(Root, project, "bin", Output.Parent!.Name, Output.Name, name);

        /// <summary>
        /// This walks upward to the folder holding CaldaVia.slnx. With no such folder, Parent turns
        /// null at the filesystem root and this throws.
        /// </summary>
        private static string FindRoot(DirectoryInfo dir) =>
            File.Exists(Path.Combine(dir.FullName, "CaldaVia.slnx")) ? dir.FullName : FindRoot(dir.Parent!);
    }

    internal static class Cli
    {
        public static readonly string Exe = Build.Executable("CaldaVia_CLI", "CaldaVia_CLI");
        public static readonly string DataFolder = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Exe)!, "data")).FullName;

        /// <summary>Runs CaldaVia_CLI after clearing its result files (not code.dat); gives the exit code and console output.</summary>
        public static (int ExitCode, string Output) Run(params string[] args)
        {
            // Old result files are removed so a test never reads a previous run's error.dat.
            // code.dat is kept because WriteCode comes before Run.
            foreach (var file in Directory.GetFiles(DataFolder).Where(f => Path.GetFileName(f) != "code.dat"))
                File.Delete(file);
            var start = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // Output is read to the end before waiting; otherwise a full pipe could block the CLI
            // and the wait would never return.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        public static string[] Data(string file) => File.ReadAllLines(Path.Combine(DataFolder, file));

        public static void WriteCode(string xml) => File.WriteAllText(Path.Combine(DataFolder, "code.dat"), xml);

        public static void DeleteCode() => File.Delete(Path.Combine(DataFolder, "code.dat"));
    }

    /// <summary>A VirtualCard process playing one card on a vpcd reader until disposed.</summary>
    internal sealed class Card : IDisposable
    {
        public const string Reader = "Virtual PCD 00 00";
        public const string EmptyReader = "Virtual PCD 00 01";

        private readonly Process _process;
        private readonly string _output = Path.GetTempFileName();

        public Card(string type, string uid)
        {
            // the card prints before it answers, so its output file is complete when a command has its answer
            var exe = Build.Executable("stubs/VirtualCard", "VirtualCard");
            // exec replaces the shell with VirtualCard, so Kill stops the card process itself and
            // not just the shell.
            _process = Process.Start("/bin/sh", new[] { "-c", $"exec '{exe}' {type} {uid} > '{_output}'" })!;
            // Waits up to about 10 seconds for both the first output line and the card on the
            // reader.
            Assert.True(WaitFor(() => Lines.Length > 0 && new SmartCardFactory().CardPresent(Reader)), "VirtualCard's card is not on the reader");
        }

        /// <summary>What the card printed so far.</summary>
        public string[] Lines => File.ReadAllLines(_output);

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
            File.Delete(_output);
            // The card must leave the reader before the next test starts its own. A timeout is
            // ignored here.
            WaitFor(() => !new SmartCardFactory().CardPresent(Reader));
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // 100 tries 100 ms apart, about 10 seconds. The final check counts a condition met
            // during the last sleep.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }
    }
}
