/*
 * Defines the shared contracts for a network printer connection engine: a categorized logger, the
 * printer SDK and Windows service control that the library's caller supplies, progress and
 * completion event payloads, and the engine interface itself. The SDK reports SdiSdkReturnCode
 * values, while the engine's matching members report ReturnStatusType or bool. Discovery is
 * started and stopped through the engine. Callers can follow it by polling its state properties or
 * by handling its two events, then read the results with GetDiscoveredDevices.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DiscoverPrinter;

namespace IXVEVO.CommonTools.CSI
{
    public enum LogCat { Network, CSPProcess, Setup, UI }

    public enum LogVerb { Special }

    /// <summary>
    /// The single-argument LogInfo carries no category, so implementations must choose how to file
    /// those messages.
    /// </summary>
    public interface ILogger
    {
        void LogInfo(string message);
        void LogInfo(string message, LogCat category);
        void LogError(string message, LogCat category);
        void LogVerbose(string message, LogCat category, LogVerb verbosity);
    }

    public enum ReturnStatusType { Successful, Failed, ERROR, SdiSdkNotInitialized }

    public enum SdiSdkReturnCode { Success, Failure, NotEnoughCharSpace }

    public enum SdiSdkLoggingLevel { None, Error, Verbose }

    /// <summary>
    /// The printer SDK that the engine wraps; the library's caller hands it in. Per-device calls take
    /// the device's index and fill the caller's buffer of the given size.
    /// </summary>
    public interface ISdiSdk
    {
        SdiSdkReturnCode Startup(bool openFwApplicationException);
        SdiSdkReturnCode Shutdown(bool closeFwApplicationException);
        SdiSdkReturnCode SetLoggingLevel(SdiSdkLoggingLevel loggingLevel);
        SdiSdkReturnCode FirewallIsEnabled();
        SdiSdkReturnCode IsIPAvailable();
        SdiSdkReturnCode IsIPv6Available();
        SdiSdkReturnCode IsValidIPAddress(string ipAddress);
        SdiSdkReturnCode IsValidIPv6Address(string ipv6Address);
        SdiSdkReturnCode IsValidIPHostname(string hostname);
        SdiSdkReturnCode IsValidMACAddress(string macAddress);
        /// <summary>
        /// The caller owns the StringBuilder and sizes it; bufferSize should match its capacity,
        /// and charsCopied reports how much was written.
        /// </summary>
        SdiSdkReturnCode GetIPAddress(int index, StringBuilder ipAddress, uint bufferSize, out uint charsCopied);
        SdiSdkReturnCode GetHostName(int index, StringBuilder hostName, uint bufferSize, out uint charsCopied);
        /// <summary>
        /// One buffer receives every address, so numAddresses is needed to know how many entries it
        /// holds.
        /// </summary>
        SdiSdkReturnCode GetIPv6Addresses(int index, StringBuilder ipv6Addresses, uint bufferSize, out uint numAddresses, out uint deviceIndex);
        /// <summary>
        /// Unlike the other buffer calls, this one reports charsNeeded rather than charsCopied,
        /// which gives the size a retry would need.
        /// </summary>
        SdiSdkReturnCode GetIPv4DomainName(int index, StringBuilder domainName, uint bufferSize, out uint charsNeeded);
        SdiSdkReturnCode RecommendPortName(int index, StringBuilder portName, uint bufferSize, out uint charsCopied);
        /// <summary>
        /// The only per-device call with no output buffer; it takes the port name as input instead.
        /// </summary>
        SdiSdkReturnCode BuildIPPrintPath(int index, string portName);
    }

    /// <summary>
    /// Windows service control; the library's caller hands it in.
    /// </summary>
    public interface IServiceManipulator
    {
        /// <summary>
        /// The timeout is given in whole seconds and the result is a plain success flag.
        /// </summary>
        bool MakeSureServiceIsRunning(string serviceName, int timeoutSeconds, int retries);
    }

    /// <summary>
    /// Returns bool, and progress arrives as an unsigned count alongside an opaque data pointer and
    /// a done flag.
    /// </summary>
    public delegate bool Callback(UInt32 progress, IntPtr pPrivateData, bool done);

    public class Installer_NetworkPrinterPort
    {
        public string HostNameOrIPAddress { get; set; }
        public string PortName { get; set; }
    }

    public enum StatusEventType { NetworkManager, WsowSearchStatus }

    /// <summary>
    /// NumberOfSteps and CurrentStep let a listener derive progress; for example, step 3 of 4 gives
    /// 3 * 100 / 4 = 75 percent.
    /// </summary>
    public class StatusEventData : EventArgs
    {
        public StatusEventType EventType { get; set; }
        public string Text { get; set; }
        public ReturnStatusType CurrentStatus { get; set; }
        public bool IsCritical { get; set; }
        public string PDUEngineName { get; set; }
        public string PDUName { get; set; }
        public int Priority { get; set; }
        public int NumberOfSteps { get; set; }
        public int CurrentStep { get; set; }
    }

    /// <summary>
    /// Both properties have private setters, so this class sets them only in its constructor and
    /// each instance keeps one fixed event type and status.
    /// </summary>
    public class CompletionEventData : EventArgs
    {
        public CompletionEventData(StatusEventType eventType, ReturnStatusType status)
        {
            EventType = eventType;
            Status = status;
        }

        public StatusEventType EventType { get; private set; }
        public ReturnStatusType Status { get; private set; }
    }

    public class WsowApInfo
    {
        public string StaIpV4Address { get; set; }
    }

    /// <summary>
    /// Its name is the type argument that DiscoverPrinter.exe receives; the last two reach its default,
    /// all printers.
    /// </summary>
    public enum DeviceDiscoveryType { All, Wired, Installed, IPv4Address, IPv6Address, HardwareAddress, Hostname, DirectIPDiscovery_Device, WiFiDirectoryPublishing }

    public interface INetworkConnectEngine
    {
        bool IsFireWallEnabled { get; }
        bool IsIPv4Available { get; }
        bool IsIPv6Available { get; }
        bool IsDeviceDiscoveryDone { get; }
        int DeviceDiscoveryPercentComplete { get; }
        Installer_NetworkPrinterPort CurrentPrinterPort { get; set; }
        /// <summary>
        /// These wrap the matching ISdiSdk calls but expose ReturnStatusType to callers.
        /// </summary>
        ReturnStatusType SdiSdkSetLoggingLevel(SdiSdkLoggingLevel loggingLevel);
        ReturnStatusType SdiSdkStartup(bool openFwApplicationException);
        ReturnStatusType SdiSdkShutdown(bool closeFwApplicationException);
        ReturnStatusType StartDeviceDiscovery(string searchString, string inputString, DeviceDiscoveryType discoveryType);
        ReturnStatusType StopDeviceDiscovery();
        List<Installer_NetworkPrinter> GetDiscoveredDevices();
        ReturnStatusType GetIPv6Addresses(Installer_NetworkPrinter networkDevice);
        /// <summary>
        /// The validators collapse the SDK's return code to a bool.
        /// </summary>
        bool IsValidIPAddress(string ipAddress);
        bool IsValidIPv6Address(string ipv6Address);
        bool IsValidIPHostname(string hostname);
        bool IsValidMACAddress(string macAddress);
        string GetIPV4FromIPv6(string ipv6Address);
        Installer_NetworkPrinter RetrieveDomainNameFromDiscoveredDevice(Installer_NetworkPrinter discoveredDevice);
        ReturnStatusType BuildIPPrintPath(Installer_NetworkPrinter networkDevice);
        /// <summary>
        /// Takes a retry count and the access point info found, alongside the device and search
        /// string.
        /// </summary>
        Installer_NetworkPrinter SearchForMatchingDevice(int numberOfRetries, Installer_NetworkPrinter networkDevice, string searchString, WsowApInfo wsowApFound);
        /// <summary>
        /// Both events use the plain EventHandler type, so handlers get EventArgs and must cast to
        /// the payload class they expect.
        /// </summary>
        event EventHandler StatusEvent;
        event EventHandler NetworkDeviceDiscoveryComplete;
    }
}
