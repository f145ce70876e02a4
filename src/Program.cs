/*
 * Runs a Windows service that accepts activity records over HTTP and writes them to a CrossFire
 * server as card admit or reject journal entries. Main hands the service to the service control
 * manager, or, under an attached debugger, calls its OnStart and OnStop by reflection.
 * StartService must run first: it fills the static address, flag and port fields that the other
 * methods read, logs in through CrossfireLogin and starts the OWIN listener. SendActivities then
 * checks the channel and logs in again if needed, loads the person, area and door by ID, updates
 * occupancy and door state, and sends the journal. ProcessCCUREServerResult turns each server
 * result into an ACTIVITY_RESULT, and error text builds up in the ref string sErr.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Diagnostics;
using SoftwareHouse.CrossFire.Common.ClientInterfaceLayer;
using Telaeris.Utilities;
using System.Linq;
using SoftwareHouse.NextGen.Common.SecurityObjects;
using SoftwareHouse.NextGen.Common.SecurityObjectDefinitions;
using SoftwareHouse.CrossFire.Common.Core;
using SoftwareHouse.CrossFire.Common.Objects;
using SoftwareHouse.CrossFire.Common.ObjectDefinitions;
using SoftwareHouse.CrossFire.Client.Core;
using SoftwareHouse.NextGen.Common.LogMessageFormats;
using Microsoft.Owin.Hosting;
using System.Reflection;

namespace CCUREConnectorService
{
    /// <summary>
    /// The numbers match the Win32 service state codes, so values can be passed to native service
    /// APIs unchanged.
    /// </summary>
    public enum ServiceState
    {
        SERVICE_STOPPED = 0x00000001,
        SERVICE_START_PENDING = 0x00000002,
        SERVICE_STOP_PENDING = 0x00000003,
        SERVICE_RUNNING = 0x00000004,
        SERVICE_CONTINUE_PENDING = 0x00000005,
        SERVICE_PAUSE_PENDING = 0x00000006,
        SERVICE_PAUSED = 0x00000007,
    }

    /// <summary>
    /// Sequential layout keeps the seven fields in the Win32 SERVICE_STATUS order, so the struct
    /// can be marshalled to native code; reordering or adding fields would break that.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        public int dwServiceType;
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    };

    static class Program
    {
        /// <summary>
        /// Holds the handle from WebApp.Start; disposing it stops the HTTP listener. It stays null
        /// until StartHttpServer succeeds, which is why StopService uses the null-conditional call.
        /// </summary>
        private static IDisposable server = null;
        private static bool isConnected = false;
        private static string BindAddress = "http://+:";

        /// <summary>
        /// Set only by StartService and read by SetClientBindings, CrossfireLogin and
        /// SendActivities, so it must be set before any of them runs.
        /// </summary>
        private static string CCUREAddress;
        /// <summary>
        /// When true, SendActivities pulses the door's AdmitStatus on every activity that has a
        /// door.
        /// </summary>
        private static bool m_bTriggerDoorAdmitChanges;
        /// <summary>
        /// When true, SendActivities adds the badge value to the journal inside a CHUID XML
        /// element.
        /// </summary>
        private static bool m_useCHUIDBadge;

        public const string INVALID_BADGE = "INVALID";
        /// <summary>
        /// Sentinel for an absent ID in the activity JSON; GetCCUREObject skips the lookup for it
        /// and reports DATA_ERROR.
        /// </summary>
        public const int INVALID_ID = -1;
        private const string DEFAULT_CCURE_ADDRESS = "net.tcp://localhost:";
        public const int CCURE_CLIENT_PORT = 8999;
        public const int MAX_RETRY_COUNT = 20;
        private static int m_iRetryCrossfireCount = DEFAULT_RETRY_COUNT;
        /// <summary>
        /// CrossfireLogin and SendActivities reject any configured address whose path differs from
        /// this value.
        /// </summary>
        public const string CCURE_CLIENT_PATH = "/CrossFire/IClientSession";
        /// <summary>
        /// Written into the WCF client endpoint by SetClientBindings, along with the endpoint name
        /// below.
        /// </summary>
        public const string CCURE_CONTRACT = "SoftwareHouse.CrossFire.Common.ClientInterfaceLayer.IClientSession";
        public const string ENDPOINT_NAME = "ClientSession";
        public const int RETRY_SLEEP_TIME = 5000;
        private const int DEFAULT_CONNECTOR_PORT = 9000;
        private const int DEFAULT_RETRY_COUNT = 3;

        /// <summary>
        /// Steps run in a fixed order: read settings, log in, start HTTP. A login failure only adds
        /// text to sErr and does not stop the HTTP server, so the return value reflects only the
        /// listener start. Later sends try to log in again.
        /// </summary>
        public static bool StartService(ref string sErr)
        {
            // Configured address takes priority but if the config file has not been updated default to localhost:8999/CrossFire
            if (ConfigurationManager.AppSettings.AllKeys.Contains("ccureServerPath"))
            {
                // The value is not checked here; CrossfireLogin validates scheme, port and path.
                CCUREAddress = ConfigurationManager.AppSettings["ccureServerPath"];
            }
            else
            {
                CCUREAddress = DEFAULT_CCURE_ADDRESS + CCURE_CLIENT_PORT.ToString() + CCURE_CLIENT_PATH;
                // A missing key is reported in sErr, but startup continues with the localhost
                // default.
                sErr += "\nConfiguration Error: Missing \"ccureServerPath\" in config file.";
            }

            // If not set in the config file, default to true
            if (ConfigurationManager.AppSettings.AllKeys.Contains("triggerDoorAdmitChanges"))
            {
                // Boolean.Parse accepts only "true" or "false" (any case, surrounding spaces
                // allowed); any other value throws FormatException, which is not caught in this
                // method.
                m_bTriggerDoorAdmitChanges = Boolean.Parse(ConfigurationManager.AppSettings["triggerDoorAdmitChanges"]);
            }
            else
            {
                m_bTriggerDoorAdmitChanges = true;
            }

            // If the config doesnt contain attribute to wrap Badge value in CHUID XML tag, then default to false
            if (ConfigurationManager.AppSettings.AllKeys.Contains("useCHUIDBadge"))
            {
                m_useCHUIDBadge = Boolean.Parse(ConfigurationManager.AppSettings["useCHUIDBadge"]);
            }
            else
            {
                m_useCHUIDBadge = false;
            }

            if (ConfigurationManager.AppSettings.AllKeys.Contains("connectorServicePort"))
            {
                BindAddress += Int32.Parse(ConfigurationManager.AppSettings["connectorServicePort"]).ToString();
            }
            else
            {
                BindAddress += DEFAULT_CONNECTOR_PORT.ToString();
            }

            if (!CrossfireLogin(ref sErr))
            {
                // The prefix goes in front of the text collected so far, and the existing text is
                // kept after it.
                sErr = "\nError in Crossfire Login: " + sErr;
            }
            bool bRet = StartHttpServer(ref sErr);
            if (!bRet)
            {
                sErr = "\nError in starting CCURE Connector HTTP server: " + sErr;
            }
            return bRet;
        }

        /// <summary>
        /// Stops the HTTP listener before tearing down the CrossFire connection. Client components
        /// are unloaded before the connection instance is disposed. Any exception replaces sErr
        /// with a single error message.
        /// </summary>
        public static void StopService(ref string sErr)
        {
            try
            {
                server?.Dispose();
                if (ClientServerConnection.Instance != null)
                {
                    ClientComponentsManager.UnloadClientComponents();
                    ClientServerConnection.Instance.Dispose();
                }
            }
            catch (Exception e)
            {
                sErr = "\nError in stopping service: " + modGeneral.GetExceptionText(e, 25);
            }
        }

        public static bool StartHttpServer(ref string sErr)
        {
            try
            {
                // HttpStartup configures the OWIN pipeline. On Windows, a "+" prefix generally
                // needs administrator rights or a URL reservation, and without them this throws.
                server = WebApp.Start<HttpStartup>(url: BindAddress);
            }
            catch (Exception e)
            {
                sErr += "Error in starting service: " + modGeneral.GetExceptionText(e, 25);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rewrites the client section of the executable's own config file so that it holds a
        /// single net.tcp endpoint, named ClientSession, for the CrossFire session contract. It
        /// returns true even after catching an exception; failures show only as text in sErr.
        /// </summary>
        public static bool SetClientBindings(ref string sErr)
        {

            try
            {
                // A malformed address throws UriFormatException here, which is caught below.
                Uri uri = new Uri(CCUREAddress);
                // Create Configuration object
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                ClientSection clientSection = ServiceModelSectionGroup.GetSectionGroup(configuration).Client;
                // Clearing first leaves ClientSession as the only client endpoint, so earlier
                // entries cannot conflict with it.
                clientSection.Endpoints.Clear();
                ChannelEndpointElement endpoint = new ChannelEndpointElement();
                endpoint.Address = uri;
                endpoint.Contract = CCURE_CONTRACT;
                endpoint.Binding = "netTcpBinding";
                // Names a binding configuration, "ServiceBinding", that must already exist in the
                // config file's netTcpBinding section.
                endpoint.BindingConfiguration = "ServiceBinding";
                endpoint.Name = ENDPOINT_NAME;
                clientSection.Endpoints.Add(endpoint);
                // Saves the change to the .exe.config file on disk, so the process needs write
                // access to that file.
                configuration.Save(ConfigurationSaveMode.Minimal);
            }
            catch (Exception e)
            {
                sErr += "\nError in adding client endpoints: " + modGeneral.GetExceptionText(e, 25);
            }


            return true;
        }

        /// <summary>
        /// Logs in to the CrossFire server and returns true only if a final wiring check reports
        /// Connected or Connected_ChangedUri. The order matters: it rewrites the endpoint,
        /// validates the address, registers type descriptors, checks the channel, and tries
        /// ChangeUriAndConnect up to two times only if the check fails.
        /// </summary>
        public static bool CrossfireLogin(ref string sErr)
        {
            bool connected = false;
            // Bind to NET TCP Client endpoint that connects to CCURE
            if (!SetClientBindings(ref sErr))
            {
                return false;
            }

            if (!Uri.TryCreate(CCUREAddress, UriKind.Absolute, out Uri serverUri) || serverUri.Scheme != Uri.UriSchemeNetTcp || serverUri.Port != CCURE_CLIENT_PORT || serverUri.LocalPath != CCURE_CLIENT_PATH)
            {
                sErr += "\nPlease assure the ccureServerPath in your configuration file is using NetTcp, port " + CCURE_CLIENT_PORT + ", and ends in the path /CrossFire/IClientSession.";
                return false;
            }

            // Register data objects
            try
            {
                DataTypeService.Instance.RegisterTypeDescriptors();
            }
            catch (Exception e)
            {
                // Only ArgumentNullException ends the login; any other exception from registration
                // is ignored and the login goes on.
                if (e is ArgumentNullException)
                {
                    Console.WriteLine(e.ToString());
                    sErr += "\nMissing required DLLs. Please repair CCUREConnectorService.";
                    return false;
                }
            }
            // Check if Channel is wired
            ClientServerConnectedStatus iRet = default(ClientServerConnectedStatus);
            try
            {
                // Both Connected and Connected_ChangedUri count as a live channel, in this check
                // and in the final one.
                iRet = ClientServerConnection.IsChannelWired(serverUri);
                if (iRet.Equals(ClientServerConnectedStatus.Connected) || iRet.Equals(ClientServerConnectedStatus.Connected_ChangedUri))
                {
                    connected = true;
                }
                else
                {
                    sErr += "\nClientServerConnectedStatus = " + iRet.ToString();
                }
            }
            catch (Exception e)
            {
                sErr += "\nError In Channel Wired " + e.ToString();
                connected = false;
            }

            if (!connected)
            {
                try
                {

                    // Disconnect if initial wired check failed
                    connected = ClientServerConnection.Instance.ChangeUriAndConnect(serverUri);

                    if (!connected)
                    {
                        // The second attempt runs only when the first returns false. If the first
                        // throws, the outer catch records it and no retry is made.
                        try
                        {
                            //try once more on failed connection attempt in case it was a timeout from the RG code changing the comm channel states.
                            connected = ClientServerConnection.Instance.ChangeUriAndConnect(serverUri);
                        }
                        catch (Exception e)
                        {
                            sErr += "\nError in Change URI: " + modGeneral.GetExceptionText(e, 25);
                            connected = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    sErr += "\nError in Change URI: " + modGeneral.GetExceptionText(e, 25);
                    connected = false;
                }

            }


            // Check again if Channel is wired
            if (connected)
            {
                // A true result from ChangeUriAndConnect still has to be confirmed by the channel
                // status.
                iRet = ClientServerConnection.IsChannelWired(serverUri);
            }

            // Assign connected status
            if (iRet.Equals(ClientServerConnectedStatus.Connected) || iRet.Equals(ClientServerConnectedStatus.Connected_ChangedUri))
            {
                connected = true;
            }
            else
            {
                connected = false;
            }

            return connected;
        }


        /// <summary>
        /// Runs the services in a console for debugging by calling ServiceBase's protected OnStart
        /// and OnStop through reflection. It blocks on a key press between the two.
        /// </summary>
        private static void RunInteractiveServices(ServiceBase[] servicesToRun)
        {
            Console.WriteLine("Start the services in interactive mode.");
            System.Reflection.MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun)
            {
                // OnStart takes a string[] of arguments, so the reflection argument array wraps an
                // empty string array.
                onStartMethod.Invoke(service, new object[] { new string[] { } });
            }

            Console.WriteLine("Press a key to stop services et finish process...");
            Console.ReadKey();
            MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun)
            {
                onStopMethod.Invoke(service, null);
            }

            Console.WriteLine("All services are stopped.");
        }

        private static void Main()
        {
            ServiceBase[] servicesToRun;

            servicesToRun = new ServiceBase[]
            {
                new CCUREConnectorService()
            };

            // Console mode is used only when both conditions hold; otherwise the services go to
            // the service control manager.
            if (Environment.UserInteractive && Debugger.IsAttached)
            {
                RunInteractiveServices(servicesToRun);
            }
            else
            {
                ServiceBase.Run(servicesToRun);
            }
        }

        /// <summary>
        /// Maps a server result to a code. A Fault gives OTHER_ERROR, or CONNECTION_ERROR when its
        /// ResourceId is "COMMUNICATION_ERROR_OCCURED" or its FaultCode is 0. An Exception is
        /// checked afterwards and overrides the Fault's code. With neither present, it returns
        /// SUCCESS and leaves sErr untouched.
        /// </summary>
        private static ACTIVITY_RESULT ProcessCCUREServerResult(SoftwareHouse.CrossFire.Common.Core.ServerResult result, ref string sErr)

        {
            ACTIVITY_RESULT aRet = ACTIVITY_RESULT.SUCCESS;
            if (result.Fault != null)
            {
                aRet = ACTIVITY_RESULT.OTHER_ERROR;
                if (result.Fault.ResourceId == "COMMUNICATION_ERROR_OCCURED" || result.Fault.FaultCode == 0)
                {
                    aRet = ACTIVITY_RESULT.CONNECTION_ERROR;
                }
                // A Fault replaces sErr, while the Exception branch below appends; text gathered
                // before this call is lost when a Fault is present.
                sErr = "Fault in sending activity: " + result.Fault.FaultCode + " - " + result.Fault.Message;
            }
            if (result.Exception != null)
            {
                aRet = ACTIVITY_RESULT.OTHER_ERROR;
                // Only this exact message is treated as a connection problem. For example, a
                // result with a code-0 Fault and an Exception with the message "Timeout" yields
                // OTHER_ERROR.
                if (result.Exception.Message == "System error.")
                {
                    aRet = ACTIVITY_RESULT.CONNECTION_ERROR;
                }
                sErr += "Error in sending activity: " + modGeneral.GetExceptionText(result.Exception, 25);
            }
            return aRet;
        }


        /// <summary>
        /// Looks up one CrossFire object by ObjectID and always sets aRet. It returns the object
        /// only when the server returns an instance of the requested type. A null reply or an
        /// invalid ID gives DATA_ERROR, and a ServerResult reply is mapped through
        /// ProcessCCUREServerResult.
        /// </summary>
        private static object GetCCUREObject(Type ccureObjectType, int id, ref ACTIVITY_RESULT aRet, ref string sErr)
        {
            object ccureObject = null;
            if (id != INVALID_ID)
            {

                // The ID is passed as a query parameter for the "?" placeholder rather than
                // written into the query text.
                object findRet = ClientServerConnection.Instance.FindObject(ccureObjectType, "ObjectID=?", new object[] { id });
                if (findRet == null)
                {
                    sErr = "Error in retrieving " + ccureObjectType.ToString() + " with ObjectID: " + id.ToString() + ".";
                    aRet = ACTIVITY_RESULT.DATA_ERROR;
                }
                else if (ccureObjectType.IsInstanceOfType(findRet))
                {
                    ccureObject = findRet;
                    aRet = ACTIVITY_RESULT.SUCCESS;
                }
                else if (findRet is SoftwareHouse.CrossFire.Common.Core.ServerResult)
                {
                    aRet = ProcessCCUREServerResult((SoftwareHouse.CrossFire.Common.Core.ServerResult)findRet, ref sErr);
                }
                else
                {
                    sErr = "Error in retrieving " + ccureObjectType.ToString() + " with ObjectID: " + id.ToString() + ".";
                    aRet = ACTIVITY_RESULT.OTHER_ERROR;
                }
            }
            else
            {
                // An ID of -1 means the activity named no such object.
                aRet = ACTIVITY_RESULT.DATA_ERROR;
                sErr = "No " + ccureObjectType.ToString() + " associated with activity.";
            }
            return ccureObject;
        }

        //Retrieves activity procested arguments (try to construct a journal in CC-ure and send it over)
        public static ACTIVITY_RESULT SendActivities(JObject activityData, ref string sErr)
        {
            // Bind to NET TCP Client endpoint that connects to CCURE
            if (!Uri.TryCreate(CCUREAddress, UriKind.Absolute, out Uri serverUri) || serverUri.Scheme != Uri.UriSchemeNetTcp || serverUri.Port != CCURE_CLIENT_PORT || serverUri.LocalPath != CCURE_CLIENT_PATH)
            {
                // This check matches the one in CrossfireLogin, so both reject the same addresses.
                sErr += "\nPlease assure the ccureServerPath in your configuration file is using NetTcp, port " + CCURE_CLIENT_PORT + ", and ends in the path /CrossFire/IClientSession.";
                return ACTIVITY_RESULT.CONNECTION_ERROR;
            }

            // Checks the channel before every send, and logs in again only when it is not
            // connected.
            ClientServerConnectedStatus iRet = ClientServerConnection.IsChannelWired(serverUri);
            if (iRet != ClientServerConnectedStatus.Connected && iRet != ClientServerConnectedStatus.Connected_ChangedUri)
            {
                // Attempt to login again before send
                if (!CrossfireLogin(ref sErr))
                {
                    sErr = "Error in Crossfire Login: " + sErr;
                    return ACTIVITY_RESULT.CONNECTION_ERROR;
                }
            }

            // From here on, the code validates the JSON, loads the CrossFire objects, updates
            // occupancy and the door, builds a Journaling2 entry and sends it. Any exception from
            // parsing onward returns OTHER_ERROR.
            ACTIVITY_RESULT aRet = ACTIVITY_RESULT.SUCCESS;
            try
            {
                // A null or empty object such as {} is rejected before any field is read.
                if (activityData == null || activityData.Count == 0)
                {
                    sErr += "Invalid activity data.\n";
                    return ACTIVITY_RESULT.DATA_ERROR;
                }

                // A missing key or a value of the wrong type throws during these reads. The outer
                // catch handles it and returns OTHER_ERROR, not DATA_ERROR.
                string notes = activityData["notes"].ToString();

                int doorId = (int)activityData["door_id"];
                int areaId = (int)activityData["area_id"];
                int userId = (int)activityData["user_id"];
                string badgeValue = activityData["badge_no"].ToString();
                bool entryGranted = (bool)activityData["entry_granted"];
                bool isMuster = (bool)activityData["is_muster"];
                bool isEntry = (bool)activityData["is_entry"];
                // DateTime.Parse uses the current culture, so the timestamp text must be in a form
                // that culture accepts.
                DateTime transactionDateTime = DateTime.Parse(activityData["timestamp"].ToString());

                // Only construct the Journaling object when neccesary
                // CC-ure related objects
                Personnel person = null;
                Area area = null;
                Door door = null;
                // The person lookup is skipped for -1, so an unknown badge still produces a
                // journal entry. Area and door have no such skip, and -1 for either one stops the
                // send with DATA_ERROR.
                if (userId != INVALID_ID)
                {
                    person = GetCCUREObject(typeof(Personnel), userId, ref aRet, ref sErr) as Personnel;
                }
                // Each lookup runs only after the previous one succeeded, so the code and message
                // from the first failure are the ones returned.
                if (aRet == ACTIVITY_RESULT.SUCCESS)
                {
                    area = GetCCUREObject(typeof(Area), areaId, ref aRet, ref sErr) as Area;
                }
                if (aRet == ACTIVITY_RESULT.SUCCESS)
                {
                    door = GetCCUREObject(typeof(Door), doorId, ref aRet, ref sErr) as Door;
                }
                if (aRet != ACTIVITY_RESULT.SUCCESS)
                {
                    return aRet;
                }

                Journaling2 journal;

                // An admitted card with a known person also moves that person into the area. If
                // saving the person fails, the journal is still sent. aRet is reassigned later, so
                // only the sErr text carries this failure forward.
                if (entryGranted && person != null)
                {
                    journal = new Journaling2(typeof(CardAdmitted));
                    journal.MessageType = "CardAdmitted";
                    // area is non-null here, because the area lookup succeeded above.
                    person.AreaKey = area.ObjectKey;
                    person.AreaAccessTime = transactionDateTime;
                    aRet = ProcessCCUREServerResult(ClientServerConnection.Instance.PersistObject(person, null), ref sErr);
                    if (aRet != ACTIVITY_RESULT.SUCCESS)
                    {
                        sErr = "Error in updating user occupancy " + sErr;
                    }
                }
                else
                {
                    journal = new Journaling2(typeof(CardRejected));
                    journal.MessageType = "CardRejected";
                }
                journal.PartitionIDRule = JournalPartitionRule.Server;
                // ToLocalTime treats an Unspecified value as UTC. For example, 14:00 parsed
                // without an offset, on a machine at UTC-5, becomes 09:00. The kind is then
                // cleared, and the same value is used for all four journal times.
                DateTime dt = transactionDateTime.ToLocalTime();
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
                journal.MessageUTC = dt;
                journal.MessageDateTime = dt;
                journal.ServerUTC = dt;
                // The sign is dropped, so UTC-5 and UTC+5 both give 300. The offset comes from the
                // current moment, not from the transaction time.
                journal.MessageLocaleOffset = (int)(Math.Abs(TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes));
                journal.ServerDateTime = dt;

                if (userId != INVALID_ID && person != null)
                {
                    journal.PrimaryObject = person;
                    journal.PrimaryObjectName = person.Name + " CardNumber: " + badgeValue + (isMuster ? " for MUSTER " : "");
                }
                else
                {
                    journal.PrimaryObjectName = "Unknown Badge: " + badgeValue + (isMuster ? " for MUSTER " : "");
                }
                if (door != null)
                {
                    // The server copy is set to Normal first and then to the chosen status, so the
                    // second update is always a change even when the door already held that
                    // status.
                    if (m_bTriggerDoorAdmitChanges)
                    {
                        if (entryGranted)
                        {
                            door.AdmitStatus = DoorAdmitStatus.OnceAdmit;
                        }
                        else
                        {
                            door.AdmitStatus = DoorAdmitStatus.OnceReject;
                        }
                        // Only the AdmitStatus property is sent to the server, not the whole door
                        // object.
                        aRet = ProcessCCUREServerResult(ClientServerConnection.Instance.UpdateObject(door.ObjectKey, new string[] { "AdmitStatus" }, new object[] { DoorAdmitStatus.Normal }), ref sErr);
                        if (aRet != ACTIVITY_RESULT.SUCCESS)
                        {
                            sErr = "Error in updating door admit status: " + sErr;
                        }
                        else
                        {
                            // Call again to invoke state machine
                            aRet = ProcessCCUREServerResult(ClientServerConnection.Instance.UpdateObject(door.ObjectKey, new string[] { "AdmitStatus" }, new object[] { door.AdmitStatus }), ref sErr);
                            if (aRet != ACTIVITY_RESULT.SUCCESS)
                            {
                                sErr = "Error in updating door admit status: " + sErr;
                            }
                        }
                    }

                    // The door is added to the journal whether or not the admit-status updates
                    // succeeded.
                    journal.SecondaryObject = door;
                    journal.SecondaryObjectName = door.Name;
                }
                journal.ApplicationServer = CoreEnvironment.MachineName;

                // Direction depends only on is_entry, independent of whether entry was granted.
                if (isEntry)
                {
                    journal.AddMessageItem("Direction", "InDirection");
                }
                else
                {
                    journal.AddMessageItem("Direction", "OutDirection");
                }

                if (area != null)
                {
                    // The Area tag is added first, and the area's GUID and name follow it.
                    journal.AddXmlTag("Area");
                    journal.AddObject(area.GUID, area.Name);
                    if (entryGranted)
                    {
                        journal.SetMessageCode("StateCode", "Admit", 0x1c0002);
                        journal.SetMessageCode("AdmitCode", "Admit", 0x00);
                    }
                    else
                    {
                        journal.SetMessageCode("StateCode", "Reject", 0x1d0002);

                        // A userId of -1 is always an unknown card. Otherwise the reason comes
                        // from the notes: they are compared upper-cased, the first matching branch
                        // wins, and notes starting with "DENY" (other than "DENY ANTIPASSBACK") or
                        // "ACCESS DENIED" map to Clearance before any other test. Notes matching
                        // nothing also map to Clearance.
                        if (userId == INVALID_ID)
                        {
                            journal.SetMessageCode("RejectCode", "UnknownCard", 0x00);
                        }
                        else
                        {
                            // For example, "Deny: card expired" starts with "DENY" and maps to
                            // Clearance. "Card expired" reaches the next test and maps to Expired.
                            // "Deny Antipassback" falls through to AreaLockout unless it also
                            // contains an earlier keyword.
                            if ((notes.ToUpper().StartsWith("DENY") && !notes.ToUpper().StartsWith("DENY ANTIPASSBACK")) || notes.ToUpper().StartsWith("ACCESS DENIED"))
                            {
                                journal.SetMessageCode("RejectCode", "Clearance", 0x00);
                            }
                            else if (notes.ToUpper().Contains("EXPIRED"))
                            {
                                journal.SetMessageCode("RejectCode", "Expired", 0x00);
                            }
                            else if (notes.ToUpper().Contains("DISABLED"))
                            {
                                journal.SetMessageCode("RejectCode", "Disabled", 0x00);
                            }
                            else if (notes.ToUpper().Contains("LOST"))
                            {
                                journal.SetMessageCode("RejectCode", "Lost", 0x00);
                            }
                            else if (notes.ToUpper().Contains("INACTIVE"))
                            {
                                // "INACTIVE" and "NOT ACTIVE YET" map to the same NotActivited
                                // reason.
                                journal.SetMessageCode("RejectCode", "NotActivited", 0x00);
                            }
                            else if (notes.ToUpper().Contains("NOT ACTIVE YET"))
                            {
                                journal.SetMessageCode("RejectCode", "NotActivited", 0x00);
                            }
                            else if (notes.ToUpper().Contains("NOT AT THIS TIME"))
                            {
                                journal.SetMessageCode("RejectCode", "NotTime", 0x00);
                            }
                            else if (notes.ToUpper().Contains("DENY ANTIPASSBACK"))
                            {
                                journal.SetMessageCode("RejectCode", "AreaLockout", 0x00);
                            }
                            else if (notes.ToUpper().Contains("INVALID FACILITY CODE"))
                            {
                                journal.SetMessageCode("RejectCode", "FacilityCode", 0x00);
                            }
                            else
                            {
                                journal.SetMessageCode("RejectCode", "Clearance", 0x00);
                            }
                        }
                    }
                }
                if (m_useCHUIDBadge)
                {
                    // Escape keeps XML characters in the badge from breaking the CHUID element;
                    // for example, "&" becomes "&amp;".
                    journal.AddMessageItem("<CHUID><Card>" + System.Security.SecurityElement.Escape(badgeValue) + "</Card></CHUID>");
                }
                // The result of the send sets the final code and replaces any earlier occupancy or
                // door update code.
                aRet = ProcessCCUREServerResult(journal.Send(), ref sErr);
            }
            catch (Exception e)
            {
                // The error text is appended after anything already collected during this call.
                sErr += modGeneral.GetExceptionText(e, 25);
                return ACTIVITY_RESULT.OTHER_ERROR;
            }
            return aRet;
        }
    }

    /// <summary>
    /// Values below zero describe connection problems, zero is success, and values above zero
    /// describe data or other failures. In SendActivities, DATA_ERROR comes from empty data and
    /// failed lookups.
    /// </summary>
    public enum ACTIVITY_RESULT
    {
        DATABASE_CONNECTION_ERROR = -2,
        CONNECTION_ERROR = -1,
        SUCCESS = 0,
        DATA_ERROR = 1,
        OTHER_ERROR = 2
    }
}
