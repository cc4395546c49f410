/*
 * Keeps settings in a process-wide key/value table, loaded lazily into Current from a
 * tab-separated file in the user's application data folder. Each line holds a key, a type tag and
 * the value text. If the file cannot be read, Default with its built-in values is used instead.
 * SaveCurrentConfiguration writes Current back using the invariant culture, which ParseValue also
 * uses when loading. Typed getters cast the stored object, so each key must be read with the type
 * it was stored as.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

using ShipHo.Common;

namespace ShipHo.Util
{
	[Serializable()]
	public class Configuration
	{
		private static Configuration currentConfiguration = null;
		private static Configuration defaultConfiguration = null;

		private static string ConfigFile
		{
			get
			{
				// The folder is created on any access where it is missing, so the StreamWriter in
				// SaveCurrentConfiguration can create the file inside it.
				string s = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\GarlaDex\ShipHo\";
				if(!Directory.Exists(s))
				{
					Directory.CreateDirectory(s);
				}

				return s + @"config.stuff";
			}
		}

		private Hashtable values = new Hashtable();
		private ArrayList requestedValues = new ArrayList();

		private Configuration()
		{
		}

		public void SetValue(object key, object val)
		{
			if(values.ContainsKey(key))
			{
				values[key] = val;
			}
			else
			{
				values.Add(key, val);
			}
		}

		public object GetValue(object key, object alternative)
		{
			if(!requestedValues.Contains(key))
			{
				requestedValues.Add(key);
			}

			object returnValue = alternative;
			if(values.ContainsKey(key))
			{
				returnValue = values[key];
			}
			
			return returnValue;
		}

		public string GetString(object key, string alternative)
		{
			// as gives null when the stored value is not a string, rather than throwing.
			return GetValue(key, alternative) as string;
		}

		public int GetInt(object key, int alternative)
		{
			// These casts unbox, so the stored type must match exactly: an int stored under a key
			// that is read with GetFloat throws InvalidCastException.
			return (int)GetValue(key, alternative);
		}

		public double GetFloat(object key, double alternative)
		{
			return (double)GetValue(key, alternative);
		}

		public bool GetBool(object key, bool alternative)
		{
			return (bool)GetValue(key, alternative);
		}

		public static Configuration Current
		{
			get
			{
				if(currentConfiguration == null)
				{
					// The first access loads the configuration, and every later access returns
					// that same object.
					currentConfiguration = LoadCurrentConfiguration();
				}

				return currentConfiguration;
			}
		}

		private static Configuration LoadCurrentConfiguration()
		{
			// If the file is missing or any line fails to parse, the exception is swallowed and
			// Default is returned. In that case Current and Default are the same object, so
			// SetValue calls on Current also change Default.
			Configuration c = Configuration.Default;
					
			try
			{
				StreamReader reader = new StreamReader(ConfigFile);

				try 
				{
					Configuration loaded = new Configuration();
					string line;
					while((line = reader.ReadLine()) != null)
					{
						string[] parts = line.Split('\t');
						// Lines without exactly three tab-separated parts are skipped, including
						// any value that contains a tab.
						if(parts.Length == 3)
						{
							loaded.SetValue(parts[0], ParseValue(parts[1], parts[2]));
						}
					}
					// Assigned only after the whole file parses, so a parse error on one line
					// discards the entire file.
					c = loaded;
				}
				finally 
				{
					reader.Close(); 
				}
			}
			catch(Exception ex)
			{
				/* EMPTY */
			}

			return c;
		}

		public static void SaveCurrentConfiguration()
		{
			try
			{
				StreamWriter writer = new StreamWriter(ConfigFile, false);

				try 
				{
					foreach(DictionaryEntry entry in Configuration.Current.values)
					{
						// A bool true is written as the key, then bool, then True, which
						// bool.Parse reads back; the invariant culture keeps 1.5 from being
						// written as 1,5.
						writer.WriteLine(entry.Key + "\t" + GetTypeName(entry.Value) + "\t" + Convert.ToString(entry.Value, CultureInfo.InvariantCulture));
					}
				}
				finally 
				{
					writer.Close(); 
				}
			}
			catch(Exception ex)
			{

			}
		}

		private static string GetTypeName(object val)
		{
			if(val is bool)
			{
				return "bool";
			}
			if(val is int)
			{
				return "int";
			}
			if(val is double)
			{
				return "double";
			}

			// Any other type is tagged string and is loaded back as its text, not as its original
			// type.
			return "string";
		}

		private static object ParseValue(string typeName, string text)
		{
			switch(typeName)
			{
				case "bool":
					return bool.Parse(text);
				case "int":
					return int.Parse(text, CultureInfo.InvariantCulture);
				case "double":
					return double.Parse(text, CultureInfo.InvariantCulture);
				default:
					return text;
			}
		}

		public static Configuration Default
		{
			get
			{
				if(defaultConfiguration == null)
				{
					defaultConfiguration = LoadDefaultConfiguration();
				}

				return defaultConfiguration;
			}
		}

		private static Configuration LoadDefaultConfiguration()
		{
			Configuration c = new Configuration();

			// This is the only built-in default; other keys fall back to the alternative passed to
			// the getters.
			c.SetValue("ShipHo.Common.WaterPlane.RenderReflection", true);

			return c;
		}
	}
}
