using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A folder of its own as the current folder, where D:\... names are plain file names (Mono).
    sealed class WorkFolder : IDisposable
    {
        readonly string previous = Environment.CurrentDirectory;
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public WorkFolder()
        {
            Directory.CreateDirectory(Path);
            Environment.CurrentDirectory = Path;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            Directory.Delete(Path, true);
        }
    }

    static class Programs
    {
        // Runs a program's Main as its users start it.
        public static void Run(string assemblyName, params string[] args)
        {
            Assembly.Load(assemblyName).EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
