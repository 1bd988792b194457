/*
 * Hosts the site in a WebView2 control and connects the page's messages to native broadcast
 * presets, a settings dialog and tray notifications. The Loaded handler starts the update check
 * without waiting for it. It then creates a browser profile under ApplicationData, hooks crash
 * telemetry and the message handler, and only then navigates. Each "presets" request, and each
 * closed settings dialog, sends the current presets back as JSON through PostPresets. _presets is
 * replaced and saved only when the dialog is confirmed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace ZenneTro
{
    public partial class MainWindow : Window
    {
        private const string SiteUrl = "https://site.example/";

        private readonly TrayIcon _tray;
        /// <summary>
        /// The field initializer runs before the constructor body, so presets are read from disk
        /// before InitializeComponent.
        /// </summary>
        private BroadcastPresets _presets = BroadcastPresets.Load();

        public MainWindow()
        {
            InitializeComponent();
            _tray = new TrayIcon(this);
            Loaded += async (_, _) =>
            {
                // The task is discarded, so browser setup goes ahead without waiting for the
                // update check.
                _ = Updater.CheckAndOfferAsync(this);
                // Профиль браузера — рядом с логами и настройками: папка у exe после установки закрыта на запись.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneTro", "WebView2"));
                // Browser.CoreWebView2 is null until this completes, so every subscription below
                // must come after it.
                await Browser.EnsureCoreWebView2Async(env);
                Browser.CoreWebView2.ProcessFailed += (_, e) =>
                    Logger.SendTelemetry("webview-crash", e.ProcessFailedKind.ToString());
                // Subscribing before Navigate means that messages the page sends early in loading
                // are not lost.
                Browser.CoreWebView2.WebMessageReceived += OnWebMessage;
                Browser.CoreWebView2.Navigate(SiteUrl);
            };
        }

        /// Поднимает окно из трея или из свёрнутого состояния.
        public void BringToFront() => _tray.Restore();

        /// Сообщения страницы: {"type":"presets"}, {"type":"broadcast-settings","hq":…},
        /// {"type":"notify","title":…,"message":…}. Остальные типы пропускаем.
        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The lowercase record parameters match the page's JSON keys exactly, since
            // System.Text.Json matches names case-sensitively by default; a literal null message
            // gives msg == null and falls through the switch.
            var msg = JsonSerializer.Deserialize<WebMessage>(e.WebMessageAsJson);
            switch (msg?.type)
            {
                case "presets":
                    PostPresets();
                    break;
                case "broadcast-settings":
                    // Модальный диалог не крутим внутри события WebView2 — откладываем.
                    Dispatcher.InvokeAsync(() =>
                    {
                        // msg.hq may be null when the page omits it; the dialog receives it as is.
                        var dialog = new BroadcastSettingsWindow(_presets, msg.hq) { Owner = this };
                        if (dialog.ShowDialog() == true)
                        {
                            _presets = dialog.Result;
                            _presets.Save();
                        }
                        // This runs even after Cancel, so the page always gets an answer with the
                        // presets currently in effect.
                        PostPresets();
                    });
                    break;
                case "notify":
                    // Missing title or message become empty strings instead of null.
                    _tray.Notify(msg.title ?? "", msg.message ?? "");
                    break;
            }
        }

        /// <summary>
        /// ToJs yields lowercase keys, e.g. {"configured":true,"hq":true,"codec":"h264"}.
        /// </summary>
        private void PostPresets() => Browser.CoreWebView2.PostWebMessageAsJson(_presets.ToJs());

        private record WebMessage(string? type, bool? hq, string? title, string? message);
    }
}
