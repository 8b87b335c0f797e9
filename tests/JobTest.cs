/*
 * Gives each test its own sandbox, since xUnit makes a new instance for every test. The
 * constructor copies stubs/windows into a unique temp folder, points Mono's registry at
 * stubs/registry, puts the copy first on PATH and makes it the current folder. Run calls the
 * example's Main with name=value pairs and returns what went to the console. Dispose restores the
 * folder and PATH and deletes the sandbox.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The jobs share the current folder, PATH and Mono's registry, which belong to the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iswihelp.Tests
{
    // Runs a job through the example's start: in a temp copy of stubs/windows, first on PATH, with stubs/registry.
    public abstract class JobTest : IDisposable
    {
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "iswihelp-test-" + Guid.NewGuid().ToString("N"));
        protected readonly string Windows;
        protected string AppHostConfig { get { return Path.Combine(Windows, "inetsrv", "config", "applicationHost.config"); } }
        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly string oldPath = Environment.GetEnvironmentVariable("PATH");

        protected JobTest()
        {
            // The stubs folder is looked up four levels above the test binaries' folder, so the
            // build output must keep that depth.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Windows = Path.Combine(Temp, "windows");
            Directory.CreateDirectory(Temp);
            // The copy uses cp -r, so the tests need a system with cp. WaitForExit makes the copy
            // finish before the folder is used.
            Process.Start("cp", "-r \"" + Path.Combine(stubs, "windows") + "\" \"" + Windows + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(stubs, "registry"));
            // ':' is the Unix PATH separator.
            Environment.SetEnvironmentVariable("PATH", Windows + ":" + oldPath);
            Environment.CurrentDirectory = Windows;
        }

        // Returns what the job logged.
        protected string Run(params string[] pairs)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Program.Main(pairs);
            }
            finally
            {
                // Console output is restored in finally, so a job that throws does not leave later
                // output going into this log. The exception still reaches the test.
                Console.SetOut(console);
            }
            return log.ToString();
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Directory.Delete(Temp, true);
        }
    }
}
