using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Kiosk.Database;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kiosk.Tests
{
    /// <summary>
    /// A fact that needs the SQLite database; skipped where no native SQLite engine ships (Arm).
    /// </summary>
    public class DatabaseFactAttribute : FactAttribute
    {
        public DatabaseFactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64 && RuntimeInformation.ProcessArchitecture != Architecture.X86)
            {
                Skip = "No SQLite.Interop.dll ships for this processor, so the database cannot open here";
            }
        }
    }

    /// <summary>
    /// Points the program's database at a new empty file in its own folder, which is also the
    /// current directory (the program reads Config/ and Languages/ relative to it).
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "kiosk-tests", Guid.NewGuid().ToString("N"));

        protected DatabaseTest()
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            EfDbContext.ConnectionString = $"Data Source={Path.Combine(Folder, "Database", "VEKioskDB.sqlite")}";
        }

        public virtual void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
        }

        /// <summary>
        /// Polls the condition every 50 ms until it holds (true) or the time is up (false).
        /// </summary>
        protected static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
