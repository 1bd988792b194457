using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Все тесты пишут в один app.log, поэтому идут по очереди.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenneTro.Tests
{
    internal static class TestSetup
    {
        /// ApplicationData на Linux — это $XDG_CONFIG_HOME; папка должна существовать,
        /// иначе GetFolderPath вернёт "".
        [ModuleInitializer]
        internal static void Init()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ZenneTro.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ZenneTro", "logs"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        internal static string AppDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneTro");

        internal static string LogFile => Path.Combine(AppDir, "logs", "app.log");
    }
}
