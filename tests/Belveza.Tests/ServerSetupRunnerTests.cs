using Belveza.Management.ELO.Setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Belveza.Tests
{
    public class ServerSetupRunnerTests : IDisposable
    {
        private string m_dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void RunStartsSetupWithConfigAndPassword()
        {
            ServerSetupRunner missing = new ServerSetupRunner(m_dir, "setup.conf", "pw");
            Assert.False(missing.IsReady);
            missing.Run();

            string output = Path.Combine(m_dir, "args.txt");
            string setup = Path.Combine(m_dir, "setup.bat");
            File.WriteAllText(setup, "#!/bin/sh\necho \"$*|$ELO_SETUP_PASSWORD\" > \"" + output + ".tmp\"\nmv \"" + output + ".tmp\" \"" + output + "\"\n");
            File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string configFile = Path.Combine(m_dir, "my setup.conf");

            ServerSetupRunner runner = new ServerSetupRunner(m_dir, configFile, "pw");
            Assert.True(runner.IsReady);
            runner.Run();

            Stopwatch watch = Stopwatch.StartNew();
            while (!File.Exists(output) && watch.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(50);
            Assert.Equal("-f " + configFile + "|pw", File.ReadAllText(output).Trim());
        }
    }
}
