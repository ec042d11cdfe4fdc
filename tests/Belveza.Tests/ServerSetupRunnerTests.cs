/*
 * Tests that ServerSetupRunner skips a folder without a setup script, and otherwise runs the
 * script with "-f <config file>" and the password in ELO_SETUP_PASSWORD.
 */
using Belveza.Management.ELO.Setup;
using System;
using System.IO;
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
            // Run on a runner that is not ready must return without throwing.
            missing.Run();

            string output = Path.Combine(m_dir, "args.txt");
            string setup = Path.Combine(m_dir, "setup.bat");
            // The script records its arguments and the password after a one-second delay.
            // SetUnixFileMode throws on Windows, so the test needs a Unix system.
            File.WriteAllText(setup, "#!/bin/sh\nsleep 1\necho \"$*|$ELO_SETUP_PASSWORD\" > \"" + output + "\"\n");
            File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string configFile = Path.Combine(m_dir, "my setup.conf");

            ServerSetupRunner runner = new ServerSetupRunner(m_dir, configFile, "pw");
            Assert.True(runner.IsReady);
            // Run is expected to block until the script exits, so args.txt exists when it is read.
            runner.Wait = true;
            runner.Run();

            Assert.Equal("-f " + configFile + "|pw", File.ReadAllText(output).Trim());
        }
    }
}
