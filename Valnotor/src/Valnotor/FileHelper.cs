/*
 * Returns the entry assembly file's last write time, or the current time if it cannot be read.
 */
using System;
using System.IO;
using System.Reflection;

namespace Valnotor
{
	static class FileHelper
	{
		public static DateTime TryGetLastWriteTime()
		{
			try
			{
				return File.GetLastWriteTime(Assembly.GetEntryAssembly().Location);
			}
			catch
			{
				return DateTime.Now;
			}
		}
	}
}
