/*
 * Maps a path under the user's roaming application-data folder and reads or writes that file's
 * whole text.
 */
using System;
using System.IO;

namespace Valnotor
{
	public class AppData
	{
		private static readonly string APPDATA = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		private string path;

		public AppData(string path)
		{
			this.path = Path.Combine(APPDATA, path);
		}

		public string ReadAllText()
		{
			return File.ReadAllText(path);
		}

		public void WriteAllText(string content)
		{
			// Creates any missing parent folders so the first save succeeds.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, content);
		}
	}
}
