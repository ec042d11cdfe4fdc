/*
 * Lists the names of the available setup templates, then loads the first template found for
 * "basic.json" and fills it with fixed local host, archive, port, database and admin settings. It
 * saves the result to a config file and hands that file's path to ServerSetupRunner.
 */
using Belveza.Management.ELO.Setup;
using Belveza.Runtime.Wrappers.ELOIndexServerBS.Setup;
using System;
using System.IO;

namespace Belveza.Examples
{
    /// <summary>
    /// Fills the basic template for this machine under the base folder given as argument, saves
    /// it and starts the server setup stand-in in stubs/server-setup with it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Without an argument the folder "elo-base" is used, resolved against the current
            // directory into an absolute path.
            string baseDir = Path.GetFullPath(args.Length > 0 ? args[0] : "elo-base");

            foreach (ServerSetupTemplate template in ServerSetupTemplate.GetTemplates())
            {
                Console.WriteLine("template: " + template.Name);
            }

            // Indexing [0] throws if no template is returned for "basic.json".
            ServerSetupModifier modifier = new ServerSetupModifier(null, ServerSetupTemplate.GetTemplates("basic.json")[0].GetJsonObject());
            modifier.BaseDir = baseDir;
            modifier.HostName = "localhost";
            modifier.HostIp = "127.0.0.1";
            modifier.ArchiveName = "Example";
            modifier.PortOffset = 0;
            modifier.DBUserName = "elo";
            modifier.DBPassword = "elo-db-password";
            modifier.UserPasswords["admin"] = "admin-password";
            // Runs after every setting is assigned and before SaveToConfig.
            modifier.Modify();
            string configFile = modifier.SaveToConfig();
            Console.WriteLine("saved: " + configFile);

            // The setup folder is a relative path, unlike baseDir.
            ServerSetupRunner runner = new ServerSetupRunner(Path.Combine("stubs", "server-setup"), configFile, "setup-password");
            runner.Wait = true;
            runner.Run();
        }
    }
}
