/*
 * Project-level robot properties, including the input and output parameters and the settings, with
 * helpers around them. Settings can be packed into one Base64 key string and unpacked again. The
 * object can be deep-copied through a JSON round trip, and debug parameter values are kept in a
 * per-file JSON file under the designer settings folder.
 */
using DiagramDesigner.Infrastructure;
using MainHelpers;
using Newtonsoft.Json;
using PSHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DiagramDesigner.ViewModels
{
	internal class PropertiesObject
	{
		public string RobotName { get; set; } = "";
		public string RobotVersion { get; set; } = "";
		public string Description { get; set; } = "";
		public bool AllowedRunWithoutConfirm { get; set; } = false;
		public bool DisableVisibleInParams { get; set; } = false;
		public bool DisableVisibleOutParams { get; set; } = false;
		public int TotalBlockExecutionDelay { get; set; } = 0;

		public List<ParamObject> InParams { get; set; } = new List<ParamObject>();
		public List<ParamObject> OutParams { get; set; } = new List<ParamObject>();
		public List<SettingObject> Settings { get; set; } = new List<SettingObject>();

		/// <summary>
		/// Deep copy made by serializing to JSON and back, so nested lists are not shared with the
		/// original.
		/// </summary>
		internal PropertiesObject Copy()
		{
			return JsonConvert.DeserializeObject<PropertiesObject>(JsonConvert.SerializeObject(this));
		}


        /// <summary>
        /// Packs each setting as Name|||Type followed by ~~~, so Port and int give Port|||int~~~,
        /// and then Base64-encodes the whole string. Descriptions are not included. A null Settings
        /// list or any failure yields an empty string.
        /// </summary>
        public string GetSettingsKeys()
		{
			if (Settings == null) return "";
			try
			{
				StringBuilder skeys = new StringBuilder();
				foreach (var item in Settings)
				{
					skeys.Append(item.Name + "|||" + item.Type + "~~~");
				}

				return skeys.ToString().ToBase64();
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Reverses GetSettingsKeys by decoding, splitting on ~~~ and then on |||, and dropping
		/// empty pieces. An entry with an empty name or type has fewer than two parts and is
		/// skipped. On a failure it returns whatever was parsed before it.
		/// </summary>
		internal static List<SettingObject> GetSettings(string SettingsKeys64)
		{
			List<SettingObject> SettingList = new List<SettingObject>();
			try
			{
				var SettingsKeys = SettingsKeys64.FromBase64();
				string[] lines = SettingsKeys.Split(new string[] { "~~~" }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var line in lines)
				{
					string[] sline = line.Split(new string[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);
					if (sline.Length < 2) continue;

					SettingList.Add(new SettingObject { Name = sline[0], Type = sline[1] });
				}
			}
			catch
			{

			}
			return SettingList;
		}

		internal List<DebugObject> ReadDebugParams(string fullName)
		{
			try
			{
                string debugFile = System.IO.Path.GetFileNameWithoutExtension(fullName);
				debugFile = System.IO.Path.Combine(Paths.PathSettingDesigner, "debug_" + debugFile + ".json");
				if (System.IO.File.Exists(debugFile))
				{
					string jsonRead = System.IO.File.ReadAllText(debugFile, Encoding.UTF8);
					var objects = JsonConvert.DeserializeObject<DebugObject[]>(jsonRead);
					return objects.ToList<DebugObject>();
				}
			}
			catch
			{
			}
			return new List<DebugObject>();
		}
		/// <summary>
		/// Writes to the same debug file name that ReadDebugParams uses, replacing its contents;
		/// failures are ignored.
		/// </summary>
		internal void WriteDebugParams(List<DebugObject> list, string fullName)
		{
			try
			{
                string debugFile = System.IO.Path.GetFileNameWithoutExtension(fullName);
				debugFile = System.IO.Path.Combine(Paths.PathSettingDesigner, "debug_" + debugFile + ".json");
				string json = JsonConvert.SerializeObject(list.ToArray());
				System.IO.File.WriteAllText(debugFile, json, Encoding.UTF8);
			}
			catch
			{

			}
		}

		public string PythonModules { get; set; } = "";
		public string ModelAutoDesigner { get; set; } = "";
		public string ModelAIServer { get; set; } = "";
	}
	public class ParamObject
	{
		public string Name { get; set; } = "";
		public string Type { get; set; } = "";
		public string TypeField { get; set; } = "ShortText";
		public string Title { get; set; } = "";
		public string Description { get; set; } = "";
		public bool Required { get; set; } = false;
	}
	public class DebugObject
	{
		public string Name { get; set; } = "";
		public string Direction { get; set; } = "In";
		public string Type { get; set; } = "";
		public string Value { get; set; } = "";
	}
	internal class SettingObject
	{
		public string Name { get; set; } = "";
		public string Type { get; set; } = "";
		public string Description { get; set; } = "";
	}
}
