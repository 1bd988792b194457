/*
 * Checks Logger output in the shared app.log. One test checks that a single message becomes one
 * line ending in its level tag. The other checks that an oversized log is cut down to its newer
 * half behind a marker before the new line is appended.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ZenneTro.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void MessageLandsAsOneLineWithItsLevel()
        {
            // Deleting first makes the written message the file's only line.
            File.Delete(TestSetup.LogFile);
            Logger.Warn("первое сообщение");

            var line = Assert.Single(File.ReadAllLines(TestSetup.LogFile));
            Assert.EndsWith("[WARN] первое сообщение", line);
        }

        [Fact]
        public void OversizedLogKeepsItsNewerHalfBehindMarker()
        {
            // 600,000 characters: the older half is X and the newer half is Y, so the asserts
            // below can tell which half survived.
            File.WriteAllText(TestSetup.LogFile, new string('X', 300_000) + new string('Y', 300_000));

            Logger.Info("после");

            var text = File.ReadAllText(TestSetup.LogFile);
            Assert.StartsWith("--- truncated", text);
            Assert.DoesNotContain('X', text);
            // All 300,000 Y characters remain, so the newer half is kept whole.
            Assert.Equal(300_000, text.Count(c => c == 'Y'));
            Assert.EndsWith("[INFO] после", text.TrimEnd());
        }
    }
}
