/*
 * Runs as a Windows service that reads its settings from the app config on start and, when a
 * nonzero interval in seconds is set, starts a recurring timer whose ticks call
 * DORTELORAzureInterface.PingDORTELORDatabase with the configured store id. Settings pass through
 * the static ConfigData, so LoadConfigSettings must run before the interval is copied and the
 * timer is built. Config and ping failures are logged, not thrown.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Net;
using System.ServiceProcess;
using System.Timers;
using AzureMonitor.Azure;
using MivaTor;

namespace AzureMonitor
{
    public class AzureMonitor : ServiceBase
    {
        /// <summary>
        /// Zero, which includes a missing setting, means no timer is created.
        /// </summary>
        private int _dortelorDatabaseUpdateInterval; // In seconds (much longer than a minute)
        private System.Timers.Timer _tmrDORTELORDatabasePoolingUpdate;
        private IContainer components;

        public AzureMonitor()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            LoadConfigSettings();
            // This reads ConfigData only after LoadConfigSettings, so it gets the value just
            // loaded, or whatever ConfigData already held if loading failed.
            _dortelorDatabaseUpdateInterval = ConfigData.DORTELORDatabasePooling;

            InitializeDORTELORDatabasePingTimer();
        }

        protected override void OnStop()
        {
            // The timer is null when the interval was zero and it was never built.
            _tmrDORTELORDatabasePoolingUpdate?.Stop();
        }


        #region Timer Management

        private void InitializeDORTELORDatabasePingTimer()
        {
            if (_dortelorDatabaseUpdateInterval != 0)
            {
                // The timer is built once, so a repeated start doesn't attach a second Elapsed
                // handler and ping twice per tick.
                if (_tmrDORTELORDatabasePoolingUpdate == null)
                {
                    _tmrDORTELORDatabasePoolingUpdate = new System.Timers.Timer();
                    _tmrDORTELORDatabasePoolingUpdate.Elapsed += DORTELORDatabaseUpdate_Elapsed;
                }

                // This converts seconds to milliseconds, so 300 becomes 300000.
                _tmrDORTELORDatabasePoolingUpdate.Interval = _dortelorDatabaseUpdateInterval * 1000; // In Milliseconds
                _tmrDORTELORDatabasePoolingUpdate.Enabled = true;
                _tmrDORTELORDatabasePoolingUpdate.Start();
            }
        }

        /// <summary>
        /// Each tick runs on a thread-pool thread, and both catch blocks log the same way.
        /// </summary>
        private async void DORTELORDatabaseUpdate_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                DORTELORAzureInterface.PingDORTELORDatabase(ConfigData.StoreId);
            }

            catch (WebException webex)
            {
                Logger.WriteException(webex, "");
            }

            catch (Exception ex)
            {
                Logger.WriteException(ex, "");
            }
        }
        #endregion
        private void LoadConfigSettings()
        {
            try
            {
                // Convert.ToInt32 returns 0 for a missing key, which turns the ping off. A
                // non-numeric value throws, and then the StoreId and URL lines below are skipped.
                ConfigData.DORTELORDatabasePooling = Convert.ToInt32(ConfigurationManager.AppSettings["DORTELORDatabasePoolInterval"]);
                ConfigData.StoreId = ConfigurationManager.AppSettings["StoreId"];
                ConfigData.DORTELORPrintAPIURLProduction = ConfigurationManager.AppSettings["DORTELORPrintAPIURLProduction"];
            }

            catch (Exception ex)
            {
                Logger.WriteException(ex, "");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}
