/*
 * Starts an ELO server setup batch file, optionally passing a config file and a setup password,
 * and can wait for it to finish.
 */
using System;
using System.IO;
namespace Belveza.Management.ELO.Setup
{
	public class ServerSetupRunner
	{
		string m_configFile = null;
		string m_setupFileName = null;
		bool m_wait = false;

		public ServerSetupRunner(string dir = null, string configFile = null, string setupPassword = null)
		{
			// With no directory given, the default setup folder is used; setup.bat inside it is
			// the only file ever started.
			if (string.IsNullOrEmpty(dir)) dir = @"c:\temp\ELO Server Setup";
			m_setupFileName = Path.Combine(dir, "setup.bat");
			m_configFile = configFile;
			m_setupPassword = setupPassword;
		}

		public string ConfigFile { get => m_configFile; set => m_configFile = value; }
		/// <summary>
		/// Checked again on each call, so a setup.bat copied in after construction is picked up.
		/// </summary>
		public bool IsReady => File.Exists(m_setupFileName); 
		string m_setupPassword = null;
		public string SetupPassword { get => m_setupPassword; set => m_setupPassword = value; }
		public bool Wait { get => m_wait; set => m_wait = value; }

		public void Run()
		{
			// If setup.bat is absent, Run returns without starting anything or raising an error.
			if (this.IsReady)
			{
				// run setup
				System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
				psi.FileName = m_setupFileName;

				if (!string.IsNullOrEmpty(m_setupPassword))
				{
					// Process environment variables can only be passed when UseShellExecute is
					// false, so it is turned off only when a password is set.
					psi.UseShellExecute = false;
					psi.Environment.Add("ELO_SETUP_PASSWORD", m_setupPassword);
				}
				// Quotes keep a config path that contains spaces as one argument after -f.
				if (!string.IsNullOrEmpty(m_configFile)) psi.Arguments = "-f \"" + m_configFile + "\"";
				// With Wait set, Run returns only when the setup has finished.
				using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
				{
					if (m_wait) p.WaitForExit();
				}
			}
		}
	}

}
