using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace ZenneTro
{
    /// <summary>
    /// Обновление клиента. На старте читает версию с https://downloads.example/downloads/version.json,
    /// сравнивает с текущей версией (из AssemblyVersion exe) и, если новее, спрашивает
    /// пользователя. По согласию скачивает инсталлятор, сверяет его SHA-256 и запускает в
    /// silent-режиме с параметром /LAUNCH=1 (инсталлятор сам перезапустит приложение). После
    /// запуска инсталлятора текущее приложение закрывается.
    ///
    /// JSON-формат version.json:
    /// {
    ///   "version": "1.0.6",
    ///   "url": "https://downloads.example/downloads/ZenneTro_Setup_1.0.6.exe",
    ///   "sha256": "0FA5...",            // SHA-256 инсталлятора, обязателен
    ///   "released_at": "2026-05-14T...",
    ///   "release_notes": "..."           // HTML или plain text
    /// }
    /// </summary>
    public static class Updater
    {
        private const string VersionUrl = "https://downloads.example/downloads/version.json";

        public static async Task CheckAndOfferAsync(Window owner)
        {
            try
            {
                var manifest = await FetchManifestAsync();
                if (manifest is null) return;

                // Missing assembly version falls back to 0.0.0, so any parseable manifest version
                // counts as newer.
                var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
                if (!TryParseSemver(manifest.version, out var latest)) return;
                if (latest <= current) return;

                // Уточняем с пользователем.
                var answer = await owner.Dispatcher.InvokeAsync(() =>
                    MessageBox.Show(owner,
                        $"Доступна новая версия ВАРЯГ LIVE: {manifest.version}\n" +
                        $"Текущая: {current}" +
                        (string.IsNullOrWhiteSpace(manifest.release_notes) ? string.Empty : "\n\n" + manifest.release_notes) +
                        "\n\nСкачать и установить сейчас?",
                        "ВАРЯГ LIVE — обновление",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information,
                        MessageBoxResult.Yes));
                // Closing the dialog or choosing No both end the check without downloading.
                if (answer != MessageBoxResult.Yes) return;

                var installer = await DownloadInstallerAsync(manifest);
                if (installer is null) return;

                // Запускаем инсталлятор (silent + /LAUNCH=1: после установки само перезапустит клиент).
                var psi = new ProcessStartInfo
                {
                    FileName = installer,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH=1",
                    UseShellExecute = true,
                };
                // A failed launch returns before Shutdown, so the client keeps running when the
                // installer cannot start.
                try { Process.Start(psi); }
                catch (Exception ex) { Logger.Warn("Updater: launch installer failed: " + ex.Message); return; }

                // Закрываем наше приложение, чтобы инсталлятор смог заменить exe.
                await owner.Dispatcher.InvokeAsync(() => Application.Current.Shutdown());
            }
            catch (Exception ex) { Logger.Warn("Updater: " + ex.Message); }
        }

        /// <summary>
        /// Returns null on timeout, HTTP error or bad JSON. The caller treats null as "no update".
        /// </summary>
        private static async Task<VersionManifest?> FetchManifestAsync()
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Сервер режет запросы без User-Agent.
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "ZenneTro/" + AppVersion() + " (update-check)");
            try
            {
                var json = await http.GetStringAsync(VersionUrl);
                // Case-insensitive matching maps "Version" or "SHA256" onto the lowercase record
                // parameters.
                return JsonSerializer.Deserialize<VersionManifest>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
            }
            catch { return null; }
        }

        private static string AppVersion()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // Only three parts are sent in the User-Agent, for example 1.0.6 for assembly version
            // 1.0.6.0.
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        private static async Task<string?> DownloadInstallerAsync(VersionManifest m)
        {
            try
            {
                // Безопасность: принимаем обновления ТОЛЬКО с доверенного домена.
                // Без https или с другого хоста — отказ (защита от подмены version.json
                // MITM-атакой на downgrade-URL).
                if (!Uri.TryCreate(m.url, UriKind.Absolute, out var srcUri) ||
                    srcUri.Scheme != Uri.UriSchemeHttps ||
                    !string.Equals(srcUri.Host, "downloads.example", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warn("Updater: отклонена ссылка не на https://downloads.example: " + m.url);
                    return null;
                }
                // ОБЯЗАТЕЛЬНАЯ проверка SHA-256: считаем хэш скачанного файла и сверяем с
                // заявленным в version.json. Если хэша в манифесте нет — не ставим.
                if (string.IsNullOrWhiteSpace(m.sha256) || m.sha256.Trim().Length != 64)
                {
                    Logger.Warn("Updater: в version.json нет SHA-256 — обновление не ставим");
                    return null;
                }

                using var http = new HttpClient();
                // The installer download gets ten minutes, while the manifest request gets ten
                // seconds.
                http.Timeout = TimeSpan.FromMinutes(10);
                http.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "ZenneTro/" + AppVersion() + " (update-fetch)");
                // The whole installer is held in memory so the hashed bytes are exactly the bytes
                // written to disk.
                var bytes = await http.GetByteArrayAsync(srcUri);
                // ToHexString produces uppercase. Both sides are lowercased so that "0FA5" and
                // "0fa5" match.
                var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                var expected = m.sha256.Trim().ToLowerInvariant();
                if (actual != expected)
                {
                    Logger.Warn($"Updater: SHA-256 mismatch (got {actual}, want {expected})");
                    return null;
                }

                // The fixed folder and file name mean each update overwrites the previous
                // installer.
                var tmp = Path.Combine(Path.GetTempPath(), "ZenneTroUpdate");
                Directory.CreateDirectory(tmp);
                var path = Path.Combine(tmp, "ZenneTro_Setup.exe");
                await File.WriteAllBytesAsync(path, bytes);
                return path;
            }
            catch (Exception ex)
            {
                Logger.Warn("Updater download: " + ex.Message);
                return null;
            }
        }

        private static bool TryParseSemver(string? s, out Version version)
        {
            // On failure, version stays 0.0.0 as the out value.
            version = new Version(0, 0, 0);
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Поддерживаем варианты: "1.0.6", "v1.0.6", "1.0.6-beta", "1.0.6.0".
            var trimmed = s.Trim().TrimStart('v', 'V');
            // Обрезаем любые суффиксы типа -beta / +metadata.
            var dash = trimmed.IndexOf('-');
            // A dash is cut before a plus, so "1.0.6-beta+build" becomes "1.0.6". A prerelease
            // therefore compares equal to its release.
            if (dash >= 0) trimmed = trimmed[..dash];
            var plus = trimmed.IndexOf('+');
            if (plus >= 0) trimmed = trimmed[..plus];
            // Version.TryParse needs two to four numeric parts, so "1" or "1.0.6.0.1" returns
            // false and no update is offered.
            return Version.TryParse(trimmed, out version);
        }

        /// <summary>
        /// Lowercase parameter names match the manifest keys, including released_at and
        /// release_notes with their underscores.
        /// </summary>
        private record VersionManifest(
            string? version,
            string? url,
            string? sha256,
            string? released_at,
            string? release_notes);
    }
}
