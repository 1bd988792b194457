/*
 * Exercises BroadcastPresets through the real broadcast.json in the test app folder. The tests
 * check that saved values load back and reach the page as lowercase JSON, that an unknown stored
 * codec falls back to VP9 while the other fields survive, and that a missing or unparsable file
 * yields defaults. Each test rewrites or deletes the same file, so they rely on sequential
 * execution.
 */
using System.IO;
using Xunit;

namespace ZenneTro.Tests
{
    /// Как окно: Load при создании, Save после диалога, ToJs — ответ странице.
    public class BroadcastPresetsTests
    {
        static readonly string PresetsFile = Path.Combine(TestSetup.AppDir, "broadcast.json");

        static void AssertDefaults(BroadcastPresets p)
        {
            Assert.False(p.Configured);
            Assert.False(p.Hq);
            Assert.Equal(BroadcastPresets.CodecVp9, p.Codec);
        }

        [Fact]
        public void SavedPresetsLoadBackAndReachThePageAsJson()
        {
            new BroadcastPresets { Configured = true, Hq = true, Codec = BroadcastPresets.CodecH264 }.Save();

            var loaded = BroadcastPresets.Load();

            // Saving is followed by a fresh Load, so this checks the disk round trip and the
            // page-facing key casing together.
            Assert.Equal("{\"configured\":true,\"hq\":true,\"codec\":\"h264\"}", loaded.ToJs());
        }

        [Fact]
        public void UnknownStoredCodecLoadsAsVp9()
        {
            // Written with PascalCase keys and a codec value outside the known constants.
            File.WriteAllText(PresetsFile, "{\"Configured\":true,\"Hq\":true,\"Codec\":\"av1\"}");

            var loaded = BroadcastPresets.Load();

            // Configured survives, so only the codec is reset, not the whole file.
            Assert.True(loaded.Configured);
            Assert.Equal(BroadcastPresets.CodecVp9, loaded.Codec);
        }

        [Fact]
        public void MissingOrBrokenFileLoadsDefaults()
        {
            File.Delete(PresetsFile);
            AssertDefaults(BroadcastPresets.Load());

            // Deliberately invalid JSON must behave like a missing file.
            File.WriteAllText(PresetsFile, "{ не json");
            AssertDefaults(BroadcastPresets.Load());
        }
    }
}
