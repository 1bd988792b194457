/*
 * Static application logger. Each line is appended under one lock to app.log in the roaming
 * app-data folder, and the file is cut in half once it exceeds 512 KiB. Every failure is swallowed
 * so logging cannot throw. The global exception hooks log a crash and then post a crash report
 * synchronously. SendTelemetry posts other events in the background, throttled by a timestamp.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace ZenneTro
{
    public static class Logger
    {
        static readonly object _gate = new();
        static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZenneTro", "logs");
        static readonly string LogFile = Path.Combine(LogDir, "app.log");
        /// <summary>
        /// 512 KiB. The size check runs before each append, so the file can grow past this by one
        /// line.
        /// </summary>
        const long MaxBytes = 512 * 1024;

        static long _lastSentTicks = 0;
        const string TelemetryUrl = "https://telemetry.example/api/telemetry";

        public static void Info(string msg)  => Write("INFO",  msg);
        public static void Warn(string msg)  => Write("WARN",  msg);
        public static void Error(string msg) => Write("ERROR", msg);

        static void Write(string level, string msg)
        {
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(LogDir);
                    if (File.Exists(LogFile) && new FileInfo(LogFile).Length > MaxBytes)
                        TruncateInPlace();
                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}";
                    File.AppendAllText(LogFile, line, Encoding.UTF8);
                }
            }
            catch { /* never throw from logger */ }
        }

        static void TruncateInPlace()
        {
            try
            {
                var all = File.ReadAllBytes(LogFile);
                // Keeps the newer half. For example, a 600,000-byte file becomes a header line
                // plus its last 300,000 bytes.
                var keep = all.Length / 2;
                var tail = new byte[keep];
                Array.Copy(all, all.Length - keep, tail, 0, keep);
                var header = Encoding.UTF8.GetBytes(
                    $"--- truncated {DateTime.Now:yyyy-MM-dd HH:mm:ss} ---{Environment.NewLine}");
                // FileMode.Create overwrites the old file. This runs only inside Write's lock.
                using var fs = new FileStream(LogFile, FileMode.Create, FileAccess.Write);
                fs.Write(header, 0, header.Length);
                fs.Write(tail, 0, tail.Length);
            }
            catch { }
        }

        public static void HookGlobalExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                Error("UNHANDLED: " + (ex?.ToString() ?? "<unknown>"));
                // The send runs on the handler's thread and blocks for up to the 3-second HTTP
                // timeout.
                TrySendCrashSync("crash", ex?.Message ?? "<unknown>", ex?.ToString());
            };
            Application.Current.DispatcherUnhandledException += (_, e) =>
            {
                Error("DISPATCHER: " + e.Exception?.ToString());
                // Handled is left unset, so the exception keeps its default handling after it is
                // reported.
                TrySendCrashSync("crash", e.Exception.Message, e.Exception.ToString());
            };
        }

        public static void SendTelemetry(string eventType, string message, string? stack = null)
        {
            var now = DateTime.UtcNow.Ticks;
            const long throttleTicks = 10_000_000_000L;
            // 10^10 ticks of 100 ns is 1000 seconds. The first call always passes because the
            // stamp starts at 0; later calls inside that window are dropped silently.
            if (now - _lastSentTicks < throttleTicks) return;
            _lastSentTicks = now;
            // Fire-and-forget: the task is discarded and the caller does not wait.
            _ = System.Threading.Tasks.Task.Run(() => TrySendCrashSync(eventType, message, stack));
        }

        private static void TrySendCrashSync(string eventType, string message, string? stack)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0";
                var payload = System.Text.Json.JsonSerializer.Serialize(new {
                    os = "windows",
                    appVersion = version,
                    osVersion = Environment.OSVersion.VersionString,
                    deviceId = "windows-host",
                    eventType = eventType,
                    message = message.Length > 1500 ? message[..1500] : message,
                    stack = stack != null && stack.Length > 8000 ? stack[..8000] : stack
                });
                using var content = new System.Net.Http.StringContent(payload, Encoding.UTF8, "application/json");
                // .Result blocks until the response arrives or the request times out. The response
                // is disposed without checking its status, and errors are swallowed.
                http.PostAsync(TelemetryUrl, content).Result.Dispose();
            }
            catch { }
        }
    }
}
