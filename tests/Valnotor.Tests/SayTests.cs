/*
 * Tests Say's helpers: tags written to a WAV file and read back, how a TimeSpan prints, word
 * counts, the file-name check, and how TimeRange checks its bounds. WriteWav builds a small
 * untagged WAV file in the temp folder, and the tag test deletes it in a finally block even when
 * an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Say;
using Xunit;

namespace Valnotor.Tests
{
    public class SayTests
    {
        /// <summary>
        /// A short silent PCM WAV file: 8 kHz, 16-bit, mono, 0.1 s.
        /// </summary>
        private static string WriteWav()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            // 1600 data bytes is 8000 samples per second times 2 bytes per sample times 0.1 s.
            const int sampleRate = 8000, dataLength = 1600;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: 4 bytes for "WAVE", 24 for the
                // fmt chunk, 8 for the data chunk header, then the data, so 36 + 1600 = 1636.
                writer.Write(36 + dataLength);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // BinaryWriter writes each int and short little-endian, as WAV requires. After the
                // fmt chunk length of 16 come PCM format 1, one channel, the rate, 16000 bytes per
                // second, a block of 2 bytes and 16 bits.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataLength);
                // All-zero samples, which is silence.
                writer.Write(new byte[dataLength]);
            }
            return path;
        }

        [Fact]
        public void RecordingTagsReadBack()
        {
            string path = WriteWav();
            try
            {
                // Before any tag is written, the file reads back 100 words per minute and an empty
                // marker set.
                Assert.Equal(100, TagLibHelper.ReadWpm(path));
                Assert.Empty(TagLibHelper.ReadMarkers(path));

                TagLibHelper.WriteText(path, "The quick brown fox");
                TagLibHelper.WriteWpm(path, 140);
                TagLibHelper.WriteMarkers(path, new HashSet<int> { 3, 17 });

                Assert.Equal("The quick brown fox", TagLibHelper.ReadText(path));
                Assert.Equal(140, TagLibHelper.ReadWpm(path));
                Assert.Equal(new HashSet<int> { 3, 17 }, TagLibHelper.ReadMarkers(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FormatDropsLeadingZeroUnits()
        {
            // Seconds always take two digits and minutes are always shown. Hours, then days, are
            // added ahead of them, so 65 s gives "1:05" and 1 d 2 h 3 min 4 s gives "1:02:03:04".
            Assert.Equal("1:05", TimeSpan.FromSeconds(65).Format());
            Assert.Equal("0:00", TimeSpan.Zero.Format());
            Assert.Equal("2:03:04", new TimeSpan(2, 3, 4).Format());
            Assert.Equal("1:02:03:04", new TimeSpan(1, 2, 3, 4).Format());
        }

        [Fact]
        public void WordCountSkipsWhitespaceRuns()
        {
            // Runs of spaces, CR, LF and tab count as one break, and leading or trailing
            // whitespace adds no word.
            Assert.Equal(4, "  The quick\r\n\tbrown   fox ".GetWordCount());
            Assert.Equal(0, " \n ".GetWordCount());
        }

        [Theory]
        [InlineData("lesson 1", true)]
        [InlineData("COM10", true)]
        [InlineData("a/b", false)]
        [InlineData("a\\b", false)]
        [InlineData("c:x", false)]
        [InlineData("CON", false)]
        [InlineData("nul.wav", false)]
        [InlineData("com1", false)]
        [InlineData("LPT9.txt", false)]
        public void ProperFileNames(string name, bool proper)
        {
            Assert.Equal(proper, name.IsProperFileName());
        }

        [Fact]
        public void TimeRangeRefusesNegativeStartAndDisorder()
        {
            var second = TimeSpan.FromSeconds(1);
            // Each construction throws for a different reason: a start below zero, a first time
            // later than the second, and a second time later than the third.
            Assert.Throws<ArgumentException>(() => new TimeRange(-second, second, second + second));
            Assert.Throws<ArgumentException>(() => new TimeRange(second + second, second, second + second));
            Assert.Throws<ArgumentException>(() => new TimeRange(TimeSpan.Zero, second + second, second));
            // With bounds of 0 s, 1 s and 2 s, Mid is 1 s.
            Assert.Equal(second, new TimeRange(TimeSpan.Zero, second, second + second).Mid);
        }
    }
}
