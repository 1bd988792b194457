/*
 * Tests private static parts of Updater through reflection. TryParseSemver is checked on prefixed,
 * suffixed and invalid version strings. DownloadInstallerAsync is run with hand-built manifests
 * whose URL or hash should be refused. Each refusal must return null and leave a specific message
 * in the freshly cleared log.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace ZenneTro.Tests
{
    /// Updater.CheckAndOfferAsync требует окно WPF, поэтому его части вызываются через reflection.
    public class UpdaterTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// 64 characters, the length of a hex SHA-256 digest, so in the URL tests only the URL can
        /// cause the refusal.
        /// </summary>
        static readonly string GoodSha = new('a', 64);

        static bool TryParseSemver(string s, out Version version)
        {
            // Reflection writes the out parameter back into args[1], which is read after Invoke.
            var args = new object?[] { s, null };
            var ok = (bool)typeof(Updater).GetMethod("TryParseSemver", Private)!.Invoke(null, args)!;
            version = (Version)args[1]!;
            return ok;
        }

        static async Task<string> RefusalLog(string url, string? sha)
        {
            // GetNestedType загрузил бы и async-машины CheckAndOfferAsync, которым нужен WPF.
            var manifestType = typeof(Updater).Assembly.GetType("ZenneTro.Updater+VersionManifest")!;
            // Positional constructor arguments: version, download URL, hash, then two fields left
            // null.
            var manifest = Activator.CreateInstance(manifestType, "9.9.9", url, sha, null, null);
            // Clearing the log means the returned text holds only this call's messages.
            File.Delete(TestSetup.LogFile);
            var path = await (Task<string?>)typeof(Updater).GetMethod("DownloadInstallerAsync", Private)!
                .Invoke(null, new[] { manifest })!;
            // A null path is how DownloadInstallerAsync signals refusal.
            Assert.Null(path);
            return File.ReadAllText(TestSetup.LogFile);
        }

        [Fact]
        public void VersionRuleDropsPrefixAndSuffixesAndRefusesOthers()
        {
            Assert.True(TryParseSemver("v1.0.6", out var plain));
            Assert.Equal(new Version(1, 0, 6), plain);
            Assert.True(TryParseSemver("1.0.6-beta+build", out var suffixed));
            Assert.Equal(new Version(1, 0, 6), suffixed);
            // A single number is not accepted as a version.
            Assert.False(TryParseSemver("1", out _));
            Assert.False(TryParseSemver("новая", out _));
        }

        [Theory]
        [InlineData("http://downloads.example/downloads/ZenneTro_Setup.exe")]
        [InlineData("https://evil.example/downloads/ZenneTro_Setup.exe")]
        public async Task DownloadRefusesUntrustedUrl(string url)
        {
            // Covers a plain http scheme and an https URL on a different host; both must be logged
            // with the exact URL.
            var log = await RefusalLog(url, GoodSha);
            Assert.Contains("отклонена ссылка не на https://downloads.example: " + url, log);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("0FA5")]
        public async Task DownloadRefusesMissingOrShortSha(string? sha)
        {
            // Covers an absent hash and a 4-character hash, far shorter than 64.
            var log = await RefusalLog("https://downloads.example/downloads/ZenneTro_Setup.exe", sha);
            Assert.Contains("нет SHA-256", log);
        }
    }
}
