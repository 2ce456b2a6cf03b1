/*
 * Sets up the WPF application: the constructor starts daily text logging next to the executable,
 * makes the current culture and display text rendering the defaults for all elements, and builds a
 * Config from the app settings before registering it with the MVVM container. OnStartup then
 * resolves the main view from that container and shows it, so the container must be configured in
 * the constructor first. OnExit writes a shutdown entry to the same logger.
 */
using Solvotec.MVVM;
using System;
using System.Configuration;
using System.Windows;
using System.IO;
using FlashGordon.Models;
using Solvotec.Logging;

namespace FlashGordon
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        readonly ILogger logger;
        readonly Config config;

        public App()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            var logdir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var configFile = "FlashGordon.LogSettings.xml";
            // The date is taken once, at construction, so each launch writes to the file for the
            // day it started.
            var logFile = $"FlashGordon.Log.{DateTime.Today:yyyy.MM.dd}.txt";
            LoggerFactory.SetupTextLogging(logdir, configFile, logFile);

            this.logger = LoggerFactory.GetLogger("FlashGordon");
            this.logger.Info($"Flash Gordon v{version} started by user {Environment.UserDomainName}\\{Environment.UserName} on {Environment.OSVersion.VersionString}");


            var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            // OverrideMetadata must run before any element is created, which is why it sits in the
            // constructor. Here it makes bindings format numbers and dates with the user's culture
            // instead of the WPF default language.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new System.Windows.FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(cultureInfo.Name)));
            System.Windows.Media.TextOptions.TextFormattingModeProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Media.TextFormattingMode.Display));

            try
            {
                var reader = new AppSettingsReader();
                var mode = (string)reader.GetValue("PrgMode", typeof(string));
                // Enum.Parse is case-sensitive and throws on a missing or unknown mode, which
                // sends control to the outer catch.
                var prgMode = (PrgMode)Enum.Parse(typeof(PrgMode), mode);

                this.config = new Config { Mode = prgMode };

                switch (prgMode)
                {
                    case PrgMode.Basic:
                        this.config.Version = "1.5.0";
                        break;
                    case PrgMode.OTP:
                        this.config.Version = "2.5.0";
                        try
                        {
                            this.config.AllowSerialChange = (bool)reader.GetValue("AllowSerialChange", typeof(bool));
                        }
                        catch
                        {
                            this.config.AllowSerialChange = false;
                        }
                        break;
                    case PrgMode.Online:
                        this.config.Version = "3.5.0";
                        // If ApiUrl is missing, the outer catch discards the whole Config,
                        // including the mode already parsed.
                        this.config.ApiUrl = (string)reader.GetValue("ApiUrl", typeof(string));
                        break;
                }
            }
            catch
            {
                // This replaces any partly filled Config with a default one.
                this.config = new Config();
            }

            // Configure MVVM
            BootStrapper.Configure(Resolver.Container, this.config);
            ViewModelBase.RegisterKnownServiceTypes();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = Resolver.Resolve<MainView>();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            logger.Info("Shutting down");
            base.OnExit(e);
        }
    }
}
