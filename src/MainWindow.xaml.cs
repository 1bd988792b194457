using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace ZenneTro
{
    public partial class MainWindow : Window
    {
        private const string SiteUrl = "https://site.example/";

        private readonly TrayIcon _tray;

        public MainWindow()
        {
            InitializeComponent();
            _tray = new TrayIcon(this);
            Loaded += async (_, _) =>
            {
                _ = Updater.CheckAndOfferAsync(this);
                // Профиль браузера — рядом с логами и настройками: папка у exe после установки закрыта на запись.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneTro", "WebView2"));
                await Browser.EnsureCoreWebView2Async(env);
                Browser.CoreWebView2.ProcessFailed += (_, e) =>
                    Logger.SendTelemetry("webview-crash", e.ProcessFailedKind.ToString());
                Browser.CoreWebView2.Navigate(SiteUrl);
            };
        }

        /// Поднимает окно из трея или из свёрнутого состояния.
        public void BringToFront() => _tray.Restore();
    }
}
