using System;
using System.IO;
using AlviVik.Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviVik.Tests
{
    /// <summary>Starts the app as the launcher does, on a fresh Personal folder (HOME), with the tester in range.</summary>
    public abstract class AppTest : IDisposable
    {
        protected readonly Phone Phone = new Phone();

        protected AppTest()
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("alvivik").FullName);
        }

        public void Dispose() => Phone.Stop();
    }
}
