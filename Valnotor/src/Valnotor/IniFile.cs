using System;
using System.Collections.Generic;
using System.IO;

namespace Valnotor
{
	/// <summary>
	/// Windows INI text: "[section]" lines followed by "key=value" lines. Sections and keys match
	/// without regard to case, as Windows does.
	/// </summary>
	public class IniFile
	{
		private readonly string path;

		public IniFile(string path)
		{
			// Kept absolute, so a later change of the working folder does not move the file.
			this.path = Path.GetFullPath(path);
		}

		/// <summary>
		/// The key's value, or "" when the key or section is missing.
		/// </summary>
		public string Read(string key, string section)
		{
			List<string> lines = ReadLines();
			int index = FindKey(lines, key, section, out _);
			return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
		}

		/// <summary>
		/// True only for a key that has a value.
		/// </summary>
		public bool KeyExists(string key, string section)
		{
			return Read(key, section).Length > 0;
		}

		/// <summary>
		/// Adds or replaces the key's value; the file and section are created when missing.
		/// </summary>
		public void Write(string key, string value, string section)
		{
			List<string> lines = ReadLines();
			string line = key + "=" + value;
			int index = FindKey(lines, key, section, out int sectionEnd);
			if (index >= 0)
			{
				lines[index] = line;
			}
			else if (sectionEnd >= 0)
			{
				lines.Insert(sectionEnd, line);
			}
			else
			{
				lines.Add("[" + section + "]");
				lines.Add(line);
			}
			File.WriteAllLines(path, lines);
		}

		private List<string> ReadLines()
		{
			return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
		}

		/// <summary>
		/// The line of the key in the section, or -1; sectionEnd is where a new key of the section
		/// goes (after its last key), or -1 when there is no such section.
		/// </summary>
		private static int FindKey(List<string> lines, string key, string section, out int sectionEnd)
		{
			sectionEnd = -1;
			bool inSection = false;
			for (int i = 0; i < lines.Count; i++)
			{
				string line = lines[i].Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
					if (inSection) sectionEnd = i + 1;
					continue;
				}
				if (!inSection || line.Length == 0 || line.StartsWith(";")) continue;

				sectionEnd = i + 1;
				int equals = line.IndexOf('=');
				if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
				{
					return i;
				}
			}
			return -1;
		}
	}
}
