/*
 * Wraps an SDK object and a discovery helper to check firewall and IP support, start and stop the
 * SDK, discover network printers, read the discovered devices back from a JSON file, and prepare a
 * spooler print path and port for one device. StartDeviceDiscovery records the model filter, gets
 * a result file path from the helper through a ref argument, and then marks discovery complete;
 * GetDiscoveredDevices later reads that file and applies the filter. The field m_percentComplete
 * is shared by the discovery start and stop methods, the progress callback and the polling
 * properties, so each of them changes what IsDeviceDiscoveryDone reports. SearchForMatchingDevice
 * chains discovery, waiting and reading in retry loops and raises its own progress events.
 * BuildIPPrintPath fills the port object that CurrentPrinterPort exposes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using IXVEVO.CommonTools.CSI;
using DiscoverPrinter;
using Newtonsoft.Json;
using System.IO;
using System.Net;

namespace IXVEVO.ConnectManager.CSI
{
    public class NetworkConnectEngine : INetworkConnectEngine
    {
        private readonly ILogger m_logger;
        private readonly ISdiSdk m_sdiSdk;
        /// <summary>
        /// Created once in the constructor and reused for every discovery; StartDeviceDiscovery
        /// calls it and receives the result file path from it.
        /// </summary>
        private readonly DiscoverNetworkPrinters newDiscovery;
        Callback m_callbackStatus;
        /// <summary>
        /// Null until BuildIPPrintPath succeeds or a caller assigns it through CurrentPrinterPort;
        /// later successful builds overwrite the fields of this same object rather than replacing
        /// it.
        /// </summary>
        Installer_NetworkPrinterPort m_printerPort;
        private readonly IServiceManipulator m_serviceManipulator;

        /// <summary>
        /// Discovery progress in percent: -1 before any discovery, 0 when one starts, 100 once
        /// StopDeviceDiscovery runs, or whatever the progress callback last stored.
        /// </summary>
        private int m_percentComplete;
        /// <summary>
        /// Pipe-separated model names taken from the last searchString; GetDiscoveredDevices treats
        /// an empty value as "no filter".
        /// </summary>
        private string m_modelList;
        /// <summary>
        /// Path of the JSON device file, filled through a ref argument by the discovery helper; it
        /// stays null until the first discovery, and File.Exists(null) returns false, so
        /// GetDiscoveredDevices then logs "File not found" and returns an empty list.
        /// </summary>
        private string m_fileName;
        /// <summary>
        /// Status payload built on the first progress callback and reused afterwards, so every
        /// discovery status event carries this same object with only CurrentStep changed.
        /// </summary>
        private StatusEventData m_sed;
        /// <summary>
        /// Synthetic progress for SearchForMatchingDevice: reset to 0 at each search, raised by 0.5
        /// for each second of waiting, and reported capped at 99.
        /// </summary>
        private double m_wsowProgress = 0;

        public NetworkConnectEngine(ILogger logger, ISdiSdk sdisdk, IServiceManipulator serviceManipulator)
        {
            m_logger = logger;
            m_sdiSdk = sdisdk;
            m_serviceManipulator = serviceManipulator;
            m_modelList = string.Empty;
            // Starting at -1 keeps IsDeviceDiscoveryDone false before any discovery, while
            // DeviceDiscoveryPercentComplete still reports 0.
            m_percentComplete = -1;
            m_printerPort = null;
            m_sed = null;
            newDiscovery = new DiscoverNetworkPrinters(m_logger);
            m_callbackStatus = new Callback(this.callbackStatusFireEvent);
            m_logger.LogInfo("Constructor called", LogCat.Network);
        }

        /// <summary>
        /// Only a Success code reads as enabled; any other code, and any exception, returns false,
        /// so a failed query cannot be told apart from a disabled firewall.
        /// </summary>
        public bool IsFireWallEnabled
        {
            get
            {
                SdiSdkReturnCode fw;
                try
                {
                    fw = m_sdiSdk.FirewallIsEnabled();
                }
                catch (Exception ex)
                {
                    m_logger.LogError("Error on SDI_FirewallIsEnabled(): " + ex.Message, LogCat.Network);
                    return false;
                }

                if (fw == SdiSdkReturnCode.Success)
                {
                    m_logger.LogInfo("Windows firewall enabled.", LogCat.Network);
                    return true;
                }
                else
                {
                    m_logger.LogInfo("Windows firewall not enabled.", LogCat.Network);
                    return false;
                }
            }
        }

        /// <summary>
        /// Same mapping as the firewall check: Success gives true, while any other code or an
        /// exception gives false.
        /// </summary>
        public bool IsIPv4Available
        {
            get
            {
                SdiSdkReturnCode isavailable;
                try
                {
                    isavailable = m_sdiSdk.IsIPAvailable();
                }
                catch (Exception ex)
                {
                    m_logger.LogError("Error on SDI_isIPAvailable(): " + ex.Message, LogCat.Network);
                    return false;
                }

                if (isavailable == SdiSdkReturnCode.Success)
                {
                    m_logger.LogInfo("IPv4 available.", LogCat.Network);
                    return true;
                }
                else
                {
                    m_logger.LogInfo("IPv4 not available.", LogCat.Network);
                    return false;
                }

            }
        }

        /// <summary>
        /// Same mapping as IsIPv4Available, applied to the SDK's IPv6 query.
        /// </summary>
        public bool IsIPv6Available
        {
            get
            {
                SdiSdkReturnCode isavailable;
                try
                {
                    isavailable = m_sdiSdk.IsIPv6Available();
                }
                catch (Exception ex)
                {
                    m_logger.LogError("Error on SDI_isIPv6Available(): " + ex.Message, LogCat.Network);
                    return false;
                }

                if (isavailable == SdiSdkReturnCode.Success)
                {
                    m_logger.LogInfo("IPv6 available.", LogCat.Network);
                    return true;
                }
                else
                {
                    m_logger.LogInfo("IPv6 not available.", LogCat.Network);
                    return false;
                }
            }
        }

        public bool IsDeviceDiscoveryDone
        {
            get
            {
                m_logger.LogInfo("IsDeviceDiscoveryDone called, percent complete = " + m_percentComplete.ToString(), LogCat.Network);
                // Only exactly 100 counts as done; the progress callback clamps larger values to
                // 100, so a callback overshoot still finishes.
                if (m_percentComplete == 100)
                {
                    return true;
                }
                else return false;
            }
        }

        public int DeviceDiscoveryPercentComplete
        {
            get
            {
                m_logger.LogInfo("DeviceDiscoveryPercentComplete called, percent complete = " + m_percentComplete.ToString(), LogCat.Network);
                // Hides the -1 "never started" marker from callers.
                if (m_percentComplete < 0) return 0;
                else return m_percentComplete;
            }
        }

        public Installer_NetworkPrinterPort CurrentPrinterPort
        {
            get
            {
                m_logger.LogInfo("CurrentPrinterPort called.", LogCat.Network);
                if (m_printerPort == null)
                {
                    m_logger.LogInfo("printer port not set yet", LogCat.Network);
                }
                else
                {
                    m_logger.LogInfo("printer = " + m_printerPort.HostNameOrIPAddress + ", port = " + m_printerPort.PortName, LogCat.Network);
                }
                // May return null; callers must check before using HostNameOrIPAddress or
                // PortName.
                return m_printerPort;
            }
            set
            {
                m_printerPort = value;
            }
        }

        /// <summary>
        /// Both an exception and a non-success code become Failed; the SDK code itself appears only
        /// in the log.
        /// </summary>
        public ReturnStatusType SdiSdkSetLoggingLevel(SdiSdkLoggingLevel loggingLevel)
        {
            m_logger.LogInfo("SdiSdkSetLoggingLevel called.", LogCat.Network);
            SdiSdkReturnCode setLogLevelResult;
            try
            {
                setLogLevelResult = m_sdiSdk.SetLoggingLevel(loggingLevel);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI_setLoggingLevel(): " + ex.Message, LogCat.Network);
                return ReturnStatusType.Failed;
            }
            if (setLogLevelResult == SdiSdkReturnCode.Success)
            {
                m_logger.LogInfo("SDI SDK setLoggingLevel succeeded.", LogCat.Network);
                return ReturnStatusType.Successful;
            }
            else
            {
                m_logger.LogInfo("SDI_setLoggingLevel call failed, return code = " + setLogLevelResult.ToString(), LogCat.Network);
                return ReturnStatusType.Failed;
            }
        }

        public ReturnStatusType SdiSdkStartup(bool openFwApplicationException)
        {
            m_logger.LogInfo("SdiSdkStartup called.", LogCat.Network);
            SdiSdkReturnCode startupResult;
            try
            {
                startupResult = m_sdiSdk.Startup(openFwApplicationException);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI_startup(): " + ex.Message, LogCat.Network);
                // An exception maps to SdiSdkNotInitialized while a non-success return code maps
                // to Failed, letting callers tell a throwing SDK apart from a refused startup.
                return ReturnStatusType.SdiSdkNotInitialized;
            }
            if (startupResult == SdiSdkReturnCode.Success)
            {
                m_logger.LogInfo("SDI SDK startup succeeded.", LogCat.Network);
                return ReturnStatusType.Successful;
            }
            else
            {
                m_logger.LogInfo("SDI_startup call failed, return code = " + startupResult.ToString(), LogCat.Network);
                return ReturnStatusType.Failed;
            }
        }

        public ReturnStatusType SdiSdkShutdown(bool closeFwApplicationException)
        {
            m_logger.LogInfo("SdiSdkShutdown called.", LogCat.Network);
            SdiSdkReturnCode shutdownResult;
            try
            {
                shutdownResult = m_sdiSdk.Shutdown(closeFwApplicationException);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI_shutdown(): " + ex.Message, LogCat.Network);
                // Same split as startup: an exception gives SdiSdkNotInitialized and a non-success
                // code gives Failed.
                return ReturnStatusType.SdiSdkNotInitialized;
            }

            if (shutdownResult == SdiSdkReturnCode.Success)
            {
                m_logger.LogInfo("SDI SDK shutdown succeeded.", LogCat.Network);
                return ReturnStatusType.Successful;
            }
            else
            {
                m_logger.LogInfo("SDI_shutdown call failed, return code = " + shutdownResult.ToString(), LogCat.Network);
                return ReturnStatusType.Failed;
            }
        }

        /// <summary>
        /// Runs synchronously: the helper call returns the overall result, and on success
        /// StopDeviceDiscovery sets progress to 100 before this method returns, so the completion
        /// event and the returned status always describe a finished attempt.
        /// </summary>
        public ReturnStatusType StartDeviceDiscovery(string searchString, string inputString, DeviceDiscoveryType discoveryType)
        {
            m_logger.LogInfo("Network device discovery called.", LogCat.Network);
            m_logger.LogInfo("  searchString = " + searchString, LogCat.Network);
            m_logger.LogInfo("  inputString = " + inputString, LogCat.Network);
            m_logger.LogInfo("  discoveryType = " + discoveryType, LogCat.Network);
            // Stored before the helper runs, so GetDiscoveredDevices filters by this search string
            // even if the discovery below fails.
            m_modelList = searchString;

            m_percentComplete = 0;
            var discoveryResult = ReturnStatusType.SdiSdkNotInitialized;

            try
            {
                // Passing the field by ref lets the helper point m_fileName at this run's result
                // file; GetDiscoveredDevices reads whatever path is left here.
                discoveryResult = newDiscovery.StartDiscoveryProcess(discoveryType, inputString, ref m_fileName);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI discovery: " + ex.Message, LogCat.Network);
                // On an exception no completion event is raised and progress stays at 0, so
                // IsDeviceDiscoveryDone remains false until something else sets it.
                return ReturnStatusType.SdiSdkNotInitialized;
            }
            if (discoveryResult == ReturnStatusType.Successful)
            {
                m_logger.LogInfo("Network device discovery returned.", LogCat.Network);
                m_logger.LogInfo("Returning File Name:" + m_fileName, LogCat.Network);
                // StopDeviceDiscovery always returns Successful, so a successful discovery keeps
                // its Successful result while progress moves to 100.
                discoveryResult = StopDeviceDiscovery();
            }
            // Raised for non-success results as well, so subscribers learn the outcome from the
            // CompletionEventData and not from whether the event fired.
            CompletionEventData discoveryData = new CompletionEventData(StatusEventType.NetworkManager, discoveryResult);
            FireNetworkDeviceDiscoveryCompleteEvent("NetworkDeviceDiscoveryComplete", discoveryData);
            m_logger.LogInfo("Returning: " + discoveryResult.ToString(), LogCat.Network);
            return discoveryResult;
        }

        /// <summary>
        /// Only marks progress as 100 and reports success; it does not call the discovery helper or
        /// the SDK.
        /// </summary>
        public ReturnStatusType StopDeviceDiscovery()
        {
            m_percentComplete = 100;
            m_logger.LogInfo("Completed Discovery", LogCat.Network);
            return ReturnStatusType.Successful;
        }

        /// <summary> 
        /// Retrieves all of the devices discovered in the most recent device discovery operation
        /// and filters the results to only include devices matching the specified model list.
        /// An empty model list returns all discovered devices.
        /// </summary> 
        /// <returns> List of Networkprinter objects </returns> 
        public List<Installer_NetworkPrinter> GetDiscoveredDevices()
        {
            m_logger.LogInfo("Started: GetDiscoveredDevices", LogCat.Network);

            char[] Delims = { '|' };
            // RemoveEmptyEntries drops blank names, e.g. "A||B|" gives ["A","B"], and an empty
            // string gives no models, which means no filtering.
            string[] modelList = this.m_modelList.Split(Delims, StringSplitOptions.RemoveEmptyEntries);
            // These capacities are only initial sizes; either list grows past them if more devices
            // are found.
            List<Installer_NetworkPrinter> installerDevices = new List<Installer_NetworkPrinter>(500);
            List<Installer_NetworkPrinter> modelMatches = new List<Installer_NetworkPrinter>(50);

            int numDevicesDiscovered = 0;

            if (File.Exists(m_fileName))
            {
                try
                {
                    var json = System.IO.File.ReadAllText(m_fileName);

                    // Json.NET returns null for the JSON text "null", and AddRange(null) then
                    // throws; the catch below turns that, like any read or parse error, into an
                    // empty result.
                    var listDevices = JsonConvert.DeserializeObject<List<Installer_NetworkPrinter>>(json);
                    installerDevices.AddRange(listDevices);
                    numDevicesDiscovered = installerDevices.Count;
                }
                catch (Exception ex)
                {
                    m_logger.LogInfo("Intialize PrinterData file exception: " + ex.Message, LogCat.Network);
                    // installerDevices is still empty here, so callers receive an empty list
                    // rather than an exception.
                    return installerDevices;
                }
            }
            else
            {
                m_logger.LogInfo("File not found: " + m_fileName, LogCat.Network);
                return installerDevices;
            }

            if (modelList.Length > 0)
            {
                m_logger.LogInfo("Filtering for the following " + modelList.Length + " models: ", LogCat.Network);
                foreach (var Model in modelList)
                {
                    m_logger.LogInfo("   " + Model, LogCat.Network);
                }
            }
            else
            {
                // With no filter, every deserialized device is returned in file order.
                return installerDevices;
            }

            m_logger.LogInfo("Filtering through " + numDevicesDiscovered.ToString() + " devices.", LogCat.Network);

            foreach (var discoveredDevice in installerDevices)
            {
                m_logger.LogVerbose("Found Printer ModelName = " + discoveredDevice.ModelName, LogCat.Network, LogVerb.Special);

                if (modelList.Length > 0)
                {
                    foreach (var Model in modelList)
                    {
                        // The comparison is exact and case-sensitive, and break adds each device
                        // at most once even if its model appears twice in the filter; e.g. filter
                        // "X|Y" over devices X, Z, Y returns X then Y, keeping discovery order.
                        if (discoveredDevice.ModelName.Equals(Model))
                        {
                            m_logger.LogInfo("Match found:  " + Model, LogCat.Network);
                            modelMatches.Add(discoveredDevice);
                            break;
                        }
                    }
                }
            }

            m_logger.LogInfo("GetDiscoveredDevices completed, found " + modelMatches.Count.ToString() + " devices.", LogCat.Network);

            return modelMatches;
        }

        /// <summary>
        /// Asks the SDK for the device's IPv6 addresses as one string in a 1000-character buffer
        /// and writes the result and count back onto the passed device object.
        /// </summary>
        public ReturnStatusType GetIPv6Addresses(Installer_NetworkPrinter networkDevice)
        {
            m_logger.LogInfo("GetIPv6Addresses called.", LogCat.Network);
            uint bufferSize = 1000;
            StringBuilder ipv6addr = new StringBuilder((int)bufferSize);
            uint Idx, numIpv6Addr;
            try
            {
                // An exception or a failure code leaves the device as it was; only a successful
                // call copies the buffer contents and count to it.
                SdiSdkReturnCode result = m_sdiSdk.GetIPv6Addresses(networkDevice.Index, ipv6addr, bufferSize, out numIpv6Addr, out Idx);
                if (result != SdiSdkReturnCode.Success)
                {
                    return ReturnStatusType.Failed;
                }
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on GetIPv6Addresses(): " + ex.Message, LogCat.Network);
                // An exception is reported as SdiSdkNotInitialized, whereas a failure code above
                // is reported as Failed.
                return ReturnStatusType.SdiSdkNotInitialized;
            }
            networkDevice.IPv6Addresses = ipv6addr.ToString();
            networkDevice.numIPv6Addresses = numIpv6Addr;

            return ReturnStatusType.Successful;
        }

        public bool IsValidIPAddress(string ipAddress)
        {
            // Starting at Failure makes an SDK exception read as "not valid", because the variable
            // keeps that value when the call throws.
            SdiSdkReturnCode isValidCode = SdiSdkReturnCode.Failure;

            try
            {
                m_logger.LogInfo("Calling SDI_isValidIPAddress()", LogCat.Network);
                isValidCode = m_sdiSdk.IsValidIPAddress(ipAddress);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI_isValidIPAddress(): " + ex.Message, LogCat.Network);
            }

            if (isValidCode == SdiSdkReturnCode.Success)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool IsValidIPv6Address(string ipv6Address)
        {
            // Same pattern as IsValidIPAddress: an exception leaves Failure and the method returns
            // false.
            SdiSdkReturnCode isValidCode = SdiSdkReturnCode.Failure;

            try
            {
                m_logger.LogInfo("Calling SDI_isValidIPv6Address()", LogCat.Network);
                isValidCode = m_sdiSdk.IsValidIPv6Address(ipv6Address);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI_isValidIPv6Address(): " + ex.Message, LogCat.Network);
            }

            if (isValidCode == SdiSdkReturnCode.Success)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool IsValidIPHostname(string hostname)
        {
            // Same pattern: only an explicit Success from the SDK yields true.
            SdiSdkReturnCode isValidCode = SdiSdkReturnCode.Failure;

            try
            {
                m_logger.LogInfo("Calling SDI_isValidIPHostname()", LogCat.Network);
                isValidCode = m_sdiSdk.IsValidIPHostname(hostname);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI_isValidIPHostname(): " + ex.Message, LogCat.Network);
            }

            if (isValidCode == SdiSdkReturnCode.Success)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool IsValidMACAddress(string macAddress)
        {
            // Same pattern as the other validators; a thrown error is logged and reported as an
            // invalid MAC address.
            SdiSdkReturnCode isValidCode = SdiSdkReturnCode.Failure;

            try
            {
                m_logger.LogInfo("Calling SDI_isValidMACAddress()", LogCat.Network);
                isValidCode = m_sdiSdk.IsValidMACAddress(macAddress);
            }
            catch(Exception ex)
            {
                m_logger.LogError("Error on SDI_isValidMACAddress(): " + ex.Message, LogCat.Network);
            }

            if(isValidCode == SdiSdkReturnCode.Success)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the given string with Dns.GetHostEntry and returns the first listed address
        /// that IsValidIPAddress accepts, or an empty string if none does; exceptions from the
        /// lookup are not caught here and reach the caller.
        /// </summary>
        public string GetIPV4FromIPv6(string ipv6Address)
        {
            string strIPV4 = string.Empty;

            IPHostEntry hostEntry = Dns.GetHostEntry(ipv6Address);

            foreach (IPAddress ipAddress in hostEntry.AddressList)
            {
                if (IsValidIPAddress(ipAddress.ToString()))
                {
                    strIPV4 = ipAddress.ToString();
                    break;
                }
            }

            return strIPV4;
        }

        /// <summary> 
        /// Retrieves the network domain name for a discovered device. 
        /// If the network domain name is unknown or cannot be found an empty domain name will be returned. 
        /// </summary> 
        /// <param name="discoveredDevice"> 
        ///  networkPrinter device object filled with retrieved data 
        /// </param> 
        /// <returns> 
        ///     The device with its DomainName set, or set to string.Empty if it could not be retrieved 
        /// </returns> 
        public Installer_NetworkPrinter RetrieveDomainNameFromDiscoveredDevice(Installer_NetworkPrinter discoveredDevice)
        {
            m_logger.LogInfo("Entry...", LogCat.Network);

            // Size passed to the first, buffer-less call; the SDK's reported size then sizes the
            // real buffer.
            uint bufSize = 500;
            uint bufSizeCopied = 0;
            m_logger.LogInfo("Calling sdisdk.GetIPv4DomainName() (1st call):  index = " + discoveredDevice.Index + ", psIPv4DomainName = null, dBufSize = " + bufSize + ", out pdSizeCopied = <uninitialized>", LogCat.Setup);

            var sret = SdiSdkReturnCode.Failure;
            try
            {
                // The first call passes a null buffer only to learn the required size through
                // bufSizeCopied; an exception leaves sret at Failure, which skips straight to the
                // empty-name result.
                sret = m_sdiSdk.GetIPv4DomainName(discoveredDevice.Index, null, bufSize, out bufSizeCopied);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on first call to GetIPv4DomainName(): " + ex.Message, LogCat.Network);
            }
            // NotEnoughCharSpace is accepted as well as Success because the first call has no
            // buffer and only needs to report a size.
            if (sret == SdiSdkReturnCode.Success || sret == SdiSdkReturnCode.NotEnoughCharSpace)
            {
                // The reported size becomes both the builder capacity and the length passed in,
                // e.g. a reported 12 gives a 12-character buffer and dBufSize 12.
                bufSize = bufSizeCopied;
                var sb = new StringBuilder((int)bufSizeCopied);
                m_logger.LogInfo("Calling sdisdk.GetIPv4DomainName() (2nd call):  index = " + discoveredDevice.Index + ", psIPv4DomainName = new StringBuilder(" + bufSizeCopied + "), dBufSize = " + bufSize + ", out pdSizeCopied = " + bufSizeCopied, LogCat.Setup);
                try
                {
                    sret = m_sdiSdk.GetIPv4DomainName(discoveredDevice.Index, sb, bufSize, out bufSizeCopied);
                }
                catch (Exception ex)
                {
                    m_logger.LogError("Error on second call to GetIPv4DomainName(): " + ex.Message, LogCat.Network);
                }

                if (sret.Equals(SdiSdkReturnCode.Success))
                {
                    discoveredDevice.DomainName = sb.ToString();
                    m_logger.LogInfo("  DomainName retrieved = " + discoveredDevice.DomainName, LogCat.Network);
                    return discoveredDevice;
                }
            }

            m_logger.LogInfo("  DomainName not retrieved.  result = " + sret, LogCat.Network);
            // Every path that does not reach a successful second call clears DomainName, so a
            // value from an earlier lookup is never left on the device.
            discoveredDevice.DomainName = string.Empty;
            return discoveredDevice;
        }

        /// <summary> 
        /// Requests that SDI Manager builds back-end spooler print path for specified connected printer.  If a 
        /// valid port can be built and saved, this function returns successful.  This function also assigns an
        /// IP Address to the printer port structure if one can be retrieved.
        /// </summary> 
        /// <param name="networkDevice"> 
        ///  networkPrinter device object filled with retrieved data 
        /// </param> 
        /// <returns> 
        ///     Successful - If a valid printer-friendly port is created and saved using the passed index.
        /// </returns> 
        public ReturnStatusType BuildIPPrintPath(Installer_NetworkPrinter networkDevice)
        {
            // Every failure from this method is reported as SdiSdkNotInitialized, including a
            // stopped spooler and a non-success SDK code.
            m_logger.LogInfo("BuildIPPrintPath called.", LogCat.Network);
            uint maxStringLength = 500;
            var recommendedPortName = new StringBuilder((int)maxStringLength);
            uint numCharsReturned;
            SdiSdkReturnCode result;

            // The spooler service must be running before the SDK builds a spooler print path; if
            // it cannot be brought up, nothing else is attempted.
            if(!m_serviceManipulator.MakeSureServiceIsRunning("Spooler", 30, 10))
            {
                m_logger.LogError("Spooler stopped, and can't be restarted.", LogCat.Network);
                return ReturnStatusType.SdiSdkNotInitialized;
            }

            try
            {
                // The recommended name is kept and later used for both the SDK path build and
                // m_printerPort.PortName.
                result = m_sdiSdk.RecommendPortName(networkDevice.Index, recommendedPortName, maxStringLength, out numCharsReturned);
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI_recommendPortName(): " + ex.Message, LogCat.Network);
                return ReturnStatusType.SdiSdkNotInitialized;
            }

            if (result != SdiSdkReturnCode.Success)
            {
                m_logger.LogError("SDI_recommendPortName failed, return code = " + result.ToString(), LogCat.Network);
                return ReturnStatusType.SdiSdkNotInitialized;
            }

            try
            {
                var ipaddr = new StringBuilder((int)maxStringLength);
                var hostname = new StringBuilder((int)maxStringLength);
                // These four calls only feed the log; each result is overwritten, and only the
                // BuildIPPrintPath result below decides success.
                result = m_sdiSdk.GetIPAddress(networkDevice.Index, ipaddr, maxStringLength, out numCharsReturned);
                m_logger.LogInfo("GetIPAddress called, return code = " + result.ToString() + ", IP Address = " + ipaddr.ToString(), LogCat.Network);
                result = m_sdiSdk.GetHostName(networkDevice.Index, hostname, maxStringLength, out numCharsReturned);
                m_logger.LogInfo("GetHostName called, return code = " + result.ToString() + ", Hostname = " + hostname.ToString(), LogCat.Network);
                result = m_sdiSdk.IsIPAvailable();
                m_logger.LogInfo("IsIPAvailable() called, return code = " + result.ToString(), LogCat.Network);
                result = m_sdiSdk.IsIPv6Available();
                m_logger.LogInfo("IsIPv6Available() called, return code = " + result.ToString(), LogCat.Network);

                m_logger.LogInfo("Index = " + networkDevice.Index, LogCat.Network);
                m_logger.LogInfo("Portname = \"" + recommendedPortName.ToString() + "\"", LogCat.Network);
                result = m_sdiSdk.BuildIPPrintPath(networkDevice.Index, recommendedPortName.ToString());
            }
            catch (Exception ex)
            {
                m_logger.LogError("Error on SDI_buildIPPrintPath(): " + ex.Message, LogCat.Network);
                return ReturnStatusType.SdiSdkNotInitialized;
            }

            if (result == SdiSdkReturnCode.Success)
            {
                // An existing port object is updated in place, so anyone holding the reference
                // from CurrentPrinterPort sees the new values.
                if (m_printerPort == null)
                {
                    m_printerPort = new Installer_NetworkPrinterPort();
                }

                // The SDK address is fetched only when the device has none; its buffer text is
                // stored whatever the return code, and an empty string then falls into the
                // host-name branch below.
                if (networkDevice.IPv4Address == null)
                {
                    var ipaddr = new StringBuilder((int)maxStringLength);
                    try
                    {
                        result = m_sdiSdk.GetIPAddress(networkDevice.Index, ipaddr, maxStringLength, out numCharsReturned);
                    }
                    catch (Exception ex)
                    {
                        m_logger.LogError("Error on SDI_getIPAddress(): " + ex.Message, LogCat.Network);
                        return ReturnStatusType.SdiSdkNotInitialized;
                    }
                    networkDevice.IPv4Address = ipaddr.ToString();
                }

                if (networkDevice.IPv4Address == string.Empty || networkDevice.IPv4Address == "IPv6")
                {
                    // The host name is fetched from the SDK only when the device has none,
                    // mirroring the IPv4 handling above.
                    if (networkDevice.HostName == null)
                    {
                        var hostname = new StringBuilder((int)maxStringLength);
                        try
                        {
                            result = m_sdiSdk.GetHostName(networkDevice.Index, hostname, maxStringLength, out numCharsReturned);
                        }
                        catch (Exception ex)
                        {
                            m_logger.LogError("Error on SDI_getHostName(): " + ex.Message, LogCat.Network);
                            return ReturnStatusType.SdiSdkNotInitialized;
                        }
                        networkDevice.HostName = hostname.ToString();
                    }

                    m_printerPort.HostNameOrIPAddress = networkDevice.HostName;
                }
                else
                {
                    m_printerPort.HostNameOrIPAddress = networkDevice.IPv4Address;
                }
                
                // The port name is written only after a successful build, so a failed build leaves
                // the previous port values in place.
                m_printerPort.PortName = recommendedPortName.ToString();
                m_logger.LogInfo("BuildIPPrintPath succeeded.", LogCat.Network);
                return ReturnStatusType.Successful;
            }
            else
            {
                m_logger.LogInfo("SDI_buildIPPrintPath failed, return code = " + result.ToString(), LogCat.Network);
                return ReturnStatusType.SdiSdkNotInitialized;
            }
        }

        /// <summary>
        /// Returns null at once when the device has no hardware address. With access point data, it
        /// first runs up to numberOfRetries directed discoveries at the station IPv4 address and
        /// matches on IPv4; it then runs up to numberOfRetries publishing discoveries and matches
        /// on hardware address. For example, 3 retries with no match run up to 6 discoveries, and a
        /// retry count of 0 or less returns null.
        /// </summary>
        public Installer_NetworkPrinter SearchForMatchingDevice(int numberOfRetries, Installer_NetworkPrinter networkDevice, string searchString, WsowApInfo wsowApFound)
        {
            if (string.IsNullOrEmpty(networkDevice.HardwareAddress))
                return null;

            // Lower-cased once here; each candidate is lower-cased in the comparison below, so
            // "AA:BB" matches "aa:bb".
            var searchedHardwareAddress = networkDevice.HardwareAddress.ToLowerInvariant();
            var searchedHostName = networkDevice.HostName;

            // Reset per search so the progress reported by WaitForDeviceDiscoveryToComplete starts
            // from 0 on each call.
            m_wsowProgress = 0;
            m_logger.LogInfo("Starting search for device: " + searchString);

            if (wsowApFound != null)
            {
                for (int i = 0; i < numberOfRetries; i++)
                {
                    m_logger.LogInfo("Starting search (" + i + ") for all devices. ");
                    // The searchString also becomes the model filter, so GetDiscoveredDevices only
                    // returns devices whose ModelName is in it.
                    if (ReturnStatusType.Successful == this.StartDeviceDiscovery(searchString, wsowApFound.StaIpV4Address, DeviceDiscoveryType.DirectIPDiscovery_Device))
                    {
                        // A Successful StartDeviceDiscovery has already set progress to 100, so
                        // this wait normally ends without sleeping unless the progress callback
                        // has stored a lower value since then.
                        WaitForDeviceDiscoveryToComplete();
                        List<Installer_NetworkPrinter> discoveredDevices = this.GetDiscoveredDevices();
                        m_logger.LogInfo("found " + discoveredDevices.Count + " devices");
                        foreach (var installerNetworkPrinter in discoveredDevices)
                        {
                            m_logger.LogInfo("IPv4 address found: " + wsowApFound.StaIpV4Address);
                            // In this phase, a device matches when its IPv4 address equals the
                            // access point's station address; the hardware address is not
                            // compared.
                            if (installerNetworkPrinter.IPv4Address == wsowApFound.StaIpV4Address)
                            {
                                m_logger.LogInfo("Found Matching Device at " + installerNetworkPrinter.IPv4Address);
                                return installerNetworkPrinter;
                            }
                        }
                    }
                }
            }

            for (int i=0; i<numberOfRetries; i++)
            {
                m_logger.LogInfo("Starting search (" + i + ") for all devices. ");
                // Fallback phase, reached when there is no access point data or the directed phase
                // found no match; it uses an empty input string and the publishing discovery type.
                if (ReturnStatusType.Successful == this.StartDeviceDiscovery(searchString, string.Empty, DeviceDiscoveryType.WiFiDirectoryPublishing))
                {
                    WaitForDeviceDiscoveryToComplete();
                    List<Installer_NetworkPrinter> discoveredDevices = this.GetDiscoveredDevices();
                    m_logger.LogInfo("found " + discoveredDevices.Count + " devices");
                    foreach (var installerNetworkPrinter in discoveredDevices)
                    {
                        m_logger.LogInfo("HW address found: " + installerNetworkPrinter.HardwareAddress);
                        if (installerNetworkPrinter.HardwareAddress.ToLowerInvariant() == searchedHardwareAddress)
                        {
                            m_logger.LogInfo("Found Matching Device at " + installerNetworkPrinter.IPv4Address);
                            return installerNetworkPrinter;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Polls once per second, adding 0.5 to the search progress and firing a status event on
        /// each pass; it has no time limit and returns only once progress reads exactly 100, e.g.
        /// 10 seconds of waiting reports step 5.
        /// </summary>
        private void WaitForDeviceDiscoveryToComplete()
        {
            while (!this.IsDeviceDiscoveryDone)
            {
                m_wsowProgress += 0.5;
                this.ProgressStatusFireEvent();
                Thread.Sleep(1 * 1000);
            }
        }

        private void ProgressStatusFireEvent()
        {
            // Capped at 99 so the search progress never shows complete while waiting; the stored
            // value is clamped as well.
            if (m_wsowProgress > 99)
                m_wsowProgress = 99;

            // A new payload is built for each report, unlike the discovery callback, which reuses
            // m_sed.
            StatusEventData wsowProgressToUpdate = new StatusEventData();

            wsowProgressToUpdate.EventType = StatusEventType.WsowSearchStatus;
            wsowProgressToUpdate.Text = "WsowSearchStatus";
            wsowProgressToUpdate.CurrentStatus = ReturnStatusType.Successful;
            wsowProgressToUpdate.IsCritical = false;
            wsowProgressToUpdate.PDUEngineName = StatusEventType.NetworkManager.ToString();
            wsowProgressToUpdate.PDUName = string.Empty;
            wsowProgressToUpdate.Priority = 0;
            wsowProgressToUpdate.NumberOfSteps = 100;
            // The cast truncates toward zero, so 4.5 seconds' worth of progress reports step 4.
            wsowProgressToUpdate.CurrentStep = (int)m_wsowProgress;

            FireStatusEvent("WsowSearchStatus", wsowProgressToUpdate);
        }

        /// <summary>
        /// Clamps the reported progress to 100, stores it in the shared m_percentComplete so
        /// IsDeviceDiscoveryDone follows it, raises a status event, and at 100 also raises the
        /// completion event; it always returns true.
        /// </summary>
        private bool callbackStatusFireEvent(UInt32 progress, IntPtr pPrivateData, bool done)
        {
            if (progress > 100)
            {
                progress = 100;
            }

            // Built only on the first callback; later callbacks change only CurrentStep on this
            // same object.
            if (m_sed == null)
            {
                m_sed = new StatusEventData();
                
                m_sed.EventType = StatusEventType.NetworkManager;
                m_sed.Text = "NetworkDeviceDiscoveryStatus";
                m_sed.CurrentStatus = ReturnStatusType.Successful;
                m_sed.IsCritical = false;
                m_sed.PDUEngineName = StatusEventType.NetworkManager.ToString();
                m_sed.PDUName = string.Empty;
                m_sed.Priority = 0;
                m_sed.NumberOfSteps = 100;
            }

            m_percentComplete = (int)progress;
            m_sed.CurrentStep = m_percentComplete;

            FireStatusEvent("NetworkDeviceDiscoveryStatus", m_sed);

            // Tested after clamping, so any value of 100 or more raises the completion event.
            if (progress == 100)
            {
                CompletionEventData discoveryData = new CompletionEventData(StatusEventType.NetworkManager, ReturnStatusType.Successful);
                FireNetworkDeviceDiscoveryCompleteEvent("NetworkDeviceDiscoveryComplete", discoveryData);
            }

            return true;
        }

        /// <summary>
        /// Raised only when there are subscribers; the sender argument is the event name string,
        /// not this engine instance.
        /// </summary>
        private void FireNetworkDeviceDiscoveryCompleteEvent(string sender, CompletionEventData networkDeviceDiscoveryData)
        {
            if (NetworkDeviceDiscoveryComplete != null)
            {
                m_logger.LogInfo("Firing NetworkDeviceDiscoveryComplete event", LogCat.UI);
                NetworkDeviceDiscoveryComplete(sender, networkDeviceDiscoveryData);
            }
        }

        /// <summary>
        /// Raises StatusEvent only when it has subscribers, passing the event name as sender and
        /// logging the step being reported.
        /// </summary>
        private void FireStatusEvent(string sender, StatusEventData statusData)
        {
            if (StatusEvent != null)
            {
                m_logger.LogInfo("Firing StatusEvent event, percent complete = " + statusData.CurrentStep.ToString(), LogCat.UI);
                StatusEvent(sender, statusData);
            }
        }

        /// <summary> 
        /// Reports status conditions and discovery percent complete outside of the class. 
        /// </summary> 
        public event EventHandler StatusEvent;

        /// <summary> 
        /// Discovery finished. 
        /// </summary> 
        public event EventHandler NetworkDeviceDiscoveryComplete;
    }
}
