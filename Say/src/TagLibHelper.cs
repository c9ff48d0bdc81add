using System;
using System.Collections.Generic;
using TagLib;
namespace Say
{
    // A helper class for reading and writing tags for a MP3 file.
    // used to store dictation information in audio file
    public static class TagLibHelper
    {
        public static void WriteText(string path, string text)
        {
            // Each write opens and saves the file separately, so writing text, speed and markers
            // rewrites the file three times.
            using (var file = TagLib.File.Create(path))
            {
                file.Tag.Title = text;
                file.Save();
            }
        }

        public static void WriteWpm(string path, int wpm)
        {
            using (var file = TagLib.File.Create(path))
            {
                // Speaking speed is stored as text in the album field; ReadWpm falls back to 100
                // when it does not parse.
                file.Tag.Album = wpm.ToString();
                file.Save();
            }
        }

        // used to write markers as tag to audio file. Each marker is written as its number, followed by a semicolon.
        public static void WriteMarkers(string path, HashSet<int> markers)
        {
            using (var file = TagLib.File.Create(path))
            {
                string markersText = "";
                foreach (var marker in markers)
                {
                    markersText += marker.ToString() + ";";
                }
                // The markers are stored in the title-sort field; ReadMarkers parses them back
                // from it, so both must use the same field.
                file.Tag.TitleSort = markersText;
                file.Save();
            }
        }

        // used to read dictation text from audio file
        public static string ReadText(string path)
        {
            using (var file = TagLib.File.Create(path))
            {
                // A missing title reads as an empty string rather than null.
                return file.Tag.Title ?? "";
            }
        }

        // used to read markers from audio file
        public static HashSet<int> ReadMarkers(string path)
        {
            using (var file = TagLib.File.Create(path))
            {
                var markers = new HashSet<int>();

                // A file with no marker tag yields an empty set.
                if (file.Tag.TitleSort == null)
                {
                    return markers;
                }

                var markerStrings = file.Tag.TitleSort.Split(';');
                // The loop stops one short of the last piece because text written by WriteMarkers
                // always ends with a semicolon, so the final piece is empty; "3;7;" splits into
                // "3", "7", "".
                for (int i = 0; i < markerStrings.Length - 1; i++)
                {
                    int marker;
                    // Pieces that are not integers are skipped instead of failing the whole read.
                    if (int.TryParse(markerStrings[i], out marker))
                    {
                        markers.Add(marker);
                    }
                }
                return markers;
            }
        }

        // used to read Words per Minute (WPM) from audio file
        public static int ReadWpm(string path)
        {
            using (var file = TagLib.File.Create(path))
            {
                int wpm;
                if (int.TryParse(file.Tag.Album, out wpm))
                {
                    return wpm;
                }
                return 100; // default wpm
            }
        }
    }
}
