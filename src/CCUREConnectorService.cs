/*
 * Runs the connector as a Windows service and reports its state to the service control manager
 * through SetServiceStatus. Progress and errors are written to a custom event log. OnStart reports
 * start pending, reads an optional port setting and calls Program.StartService. If that call fails
 * it logs the error and stops the service; otherwise it reports running. OnStop mirrors this with
 * stop pending, Program.StopService and stopped.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Linq;

namespace CCUREConnectorService
{
    public class CCUREConnectorService : ServiceBase
    {

        // If not set in the config file, used as the listener port
        private const int DEFAULT_CONNECTOR_PORT = 9000;

        /// <summary>
        /// Released by Dispose only when it has been set.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog eventLog1;


        /// <summary>
        /// Native call used to push pending, running and stopped states to the service control
        /// manager.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);
        public CCUREConnectorService()
        {
            InitializeComponent();

            eventLog1 = new System.Diagnostics.EventLog();
            // The source must exist before entries can be written with it, so it is created on
            // first run under the custom log.
            if (!System.Diagnostics.EventLog.SourceExists("CCUREConnector Source"))
            {
                System.Diagnostics.EventLog.CreateEventSource(
                    "CCUREConnector Source", "CCUREConnector Log");
            }
            eventLog1.Source = "CCUREConnector Source";
            eventLog1.Log = "CCUREConnector Log";
        }

        protected override void OnStart(string[] args)
        {
            // Update the service state to Start Pending.  
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // The wait hint is in milliseconds; 100000 gives the control manager 100 seconds
            // before it expects the next status update.
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            eventLog1.WriteEntry("Starting CCURE Connector Service.");

            // Try to get a servicePort from app.config
            string errorString = "";
            int servicePort = DEFAULT_CONNECTOR_PORT;
            // Without the key the port stays 9000. A non-numeric value makes int.Parse throw out
            // of OnStart.
            if (ConfigurationManager.AppSettings.AllKeys.Contains("connectorServicePort"))
            {
                servicePort = int.Parse(ConfigurationManager.AppSettings["connectorServicePort"]);
            }

            // StartService can succeed and still fill errorString; that case is logged as a login
            // error while the service keeps running.
            if (!Program.StartService(ref errorString))
            {
                eventLog1.WriteEntry("Error in starting CCURE Connector Service: \n" + errorString);
                // Stop() leads to OnStop, which reports the stopped state.
                Stop();
                return;
            }
            else
            {
                if (!string.IsNullOrEmpty(errorString))
                {
                    eventLog1.WriteEntry("Error in Crossfire Login:\n" + errorString);
                }

                eventLog1.WriteEntry("CCURE Connector Service listening for scans on port " + servicePort);

                // Set the state after service started to "Running"
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                // The running state is reported only on this success path.
                SetServiceStatus(ServiceHandle, ref serviceStatus);
            }


        }

        protected override void OnStop()
        {
            // Update the service state to Stop Pending.  
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            eventLog1.WriteEntry("Stopping CCURE Connector Service.");

            string errorString = "";

            // The returned value is not read; only errorString decides which log entry is written.
            Program.StopService(ref errorString);

            if (!string.IsNullOrEmpty(errorString))
            {
                eventLog1.WriteEntry("Error in stopping CCURE Connector Service:\n" + errorString);
            }
            else
            {
                eventLog1.WriteEntry("CCURE Connector Service stopped.");
            }

            // Update the service state to Stopped.  
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            // Stopped is reported whether or not StopService produced error text.
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        protected override void Dispose(bool disposing)
        {
            // disposing is true when called from Dispose(), the only case where managed components
            // are released.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets ServiceName, which ServiceBase uses to identify the service. The constructor
        /// afterwards replaces eventLog1 with a new instance.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();

            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // CCUREConnectorService
            this.ServiceName = "CCUREConnectorService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }
    }
}
