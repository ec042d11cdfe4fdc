/*
 * Lists the JSON setup templates embedded as resources under the SetupTemplates namespace and
 * loads them as JSON objects. GetTemplates builds one template per matching resource name, Name
 * derives a short name from it, and GetJsonObject reads and parses that resource on demand.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Belveza.Management.ELO.Setup
{
	public class ServerSetupTemplate
	{
		/// <summary>
		/// Full manifest resource name; nothing is read until GetJsonObject is called.
		/// </summary>
		string m_resName;

		public ServerSetupTemplate(string resName)
		{
			m_resName = resName;
		}

		/// <summary>
		/// nameFilter is a case-sensitive substring test on Name, and an empty or null filter
		/// returns every template.
		/// </summary>
		public static ServerSetupTemplate[] GetTemplates(string nameFilter = null)
		{
			List<ServerSetupTemplate> templates = new List<ServerSetupTemplate>();
			// Only resources whose full name starts with this prefix count as templates.
			string ns = typeof(ServerSetupTemplate).Namespace + ".SetupTemplates.";
			Assembly asm = typeof(ServerSetupTemplate).Assembly;
			templates.AddRange(asm.GetManifestResourceNames().Where(i => i.StartsWith(ns)).Select(i => new ServerSetupTemplate(i)));

			if (!string.IsNullOrEmpty(nameFilter))
			{
				templates = templates.Where(i => i.Name.Contains(nameFilter)).ToList();
			}

			return templates.ToArray();
		}

		/// <summary>
		/// Returns null for an empty resource name and otherwise parses the resource again on every
		/// call.
		/// </summary>
		public JObject GetJsonObject()
		{
			JObject jsonObj = null;

			if (!string.IsNullOrEmpty(m_resName))
			{
				// A name that is not a resource of this assembly yields a null stream, and the
				// StreamReader constructor then throws.
				using (Stream s = typeof(ServerSetupTemplate).Assembly.GetManifestResourceStream(m_resName))
				using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
				{
					string jsonStr = sr.ReadToEnd();
					// Throws if the text is not valid JSON or its root is not an object.
					jsonObj = JObject.Parse(jsonStr);
				}
			}

			return jsonObj;
		}

		public string Name
		{
			get
			{
				// For "Belveza.Management.ELO.Setup.SetupTemplates.basic.json" the name is
				// "basic.json"; a resource name without the marker gives null.
				if (!string.IsNullOrEmpty(m_resName))
				{
					string[] parts = m_resName.Split(new string[] { ".SetupTemplates." }, StringSplitOptions.RemoveEmptyEntries);

					if (parts.Length > 1)
					{
						return parts[1];
					}
				}

				return null;
			}
		}

		public override string ToString()
		{
			return this.Name;
		}
	}
}
