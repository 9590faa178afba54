/*
 * Runs one round of mDNS and WSD printer discovery, picks a subset of the found devices by a
 * command-line type and optional value, and writes them as indented JSON to printers.json in the
 * temp folder. Main creates DiscoverPrinter, whose constructor shares one event aggregator with
 * PrinterDataFile and DiscoveryManager and initializes both, so the data file is prepared before
 * any save. StartDiscovery blocks until discovery ends, hands the chosen IHpDevice list to
 * PrinterDataFile, and PrinterDataFile turns each usable device into an Installer_NetworkPrinter
 * before serializing. The saved path, or an empty string, goes to standard output; Main returns 1
 * after printing and 0 when it stops early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;
using Caliburn.Micro;
using NLog;
using LogManager = NLog.LogManager;
using HP.AppData;
using HP.MdnsDiscovery;
using HP.PrinterDiscovery;
using HP.WsdDiscovery;

namespace DiscoverPrinter
{
    /// <summary>
    /// Owns the discovery objects and drives one discovery-and-save pass; all setup happens in the
    /// constructor, so an instance is ready for StartDiscovery as soon as it exists.
    /// </summary>
    class DiscoverPrinter
    {
        #region Member fields
        /// <summary>
        /// Single aggregator passed to the data file and to every provider and the manager, so
        /// error strings published by PrinterDataFile travel on the same channel as discovery
        /// events.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Created and initialized in the constructor; Initialize moves any existing printers.json
        /// aside before discovery has even started.
        /// </summary>
        private readonly PrinterDataFile _printerDataFile;
        /// <summary>
        /// Both providers are handed to the manager, which runs discovery across them.
        /// </summary>
        private IEnumerable<IDiscoveryProvider> _discoveryProviders = null;
        /// <summary>
        /// Source of every printer list that StartDiscovery can select.
        /// </summary>
        private HP.PrinterDiscovery.DiscoveryManager _discoveryManager = null;
        /// <summary>
        /// Holds the list chosen in StartDiscovery; the same reference is then assigned to the data
        /// file, so both objects see one list.
        /// </summary>
        private List<IHpDevice> _printerList;
        private readonly TimeSpan _timeout = TimeSpan.FromSeconds(15);
        #endregion
        #region Constructor, Destructor

        /// <summary>
        /// The order matters: the data file must be initialized before SaveFile, and the manager
        /// must be initialized before StartDiscovery is called on it.
        /// </summary>
        public DiscoverPrinter() 
        {
            _eventAggregator = new EventAggregator();
            _eventAggregator.Subscribe(this);
            // Initialize here also probes the temp folder for write access and backs up an old
            // printers.json; if that probe fails, IsInitialized stays false and the later save
            // throws.
            _printerDataFile = new PrinterDataFile(_eventAggregator);
            _printerDataFile.Initialize();
            _discoveryProviders = new List<IDiscoveryProvider>
            {
                new MdnsDiscoveryProvider(_eventAggregator, null),
                new WsdDiscoveryProvider(_eventAggregator)
            };

            // The manager receives the provider list and the shared aggregator, so it sees the
            // same providers created just above.
            _discoveryManager = new DiscoveryManager(_discoveryProviders, _eventAggregator);
            _discoveryManager.Initialize();
            _printerList = new List<IHpDevice>();
        }
        #endregion
        #region Member Methods
        /// <summary>
        /// Logs under the manager's logger name, so messages from this class appear next to
        /// DiscoveryManager output in NLog configuration.
        /// </summary>
        private static readonly Logger _log = LogManager.GetLogger("HP.DiscoveryManager.DiscoveryManager");
        #endregion
        #region Public methods
        public bool IsInitialized { get; set; }

        public List<PrinterData> DiscoveredPrinterList { get; set; }

        public bool IsDiscoveryComplete { get; set; }
        /// <summary>
        /// Returns the full path of the written JSON file, or an empty string when nothing was
        /// found, the type is unknown to the save step, or any exception occurs; the value is used
        /// for matching types only and ignored for Wired, All and Installed.
        /// </summary>
        public string StartDiscovery(string type, string value)
        {
            // Discover printers
            var result = false;
            
            try 
            {
                // Blocks the caller until the asynchronous discovery finishes; a failure inside it
                // surfaces as an exception from Wait and lands in the catch below.
                Task.Run(async () => await _discoveryManager.StartDiscovery()).Wait();
                
                // Select discovered printers based on the requested type
                if (type == "Wired")
                {
                    // Only display discovered printers connected with ethernet
                    _printerList = _discoveryManager.NetworkPrinterList;
                }
                else if (type == "All")
                {
                    // Display all discovered printers regardless of connection type
                    _printerList = _discoveryManager.AllNetworkPrinterList;
                }
                else if (type == "Installed")
                {
                    // Display all installed printers
                    _printerList = _discoveryManager.InstalledPrinterList;
                }
                else if (type == "IPv4Address")
                {
                    // Search for printers with a matching ip address
                    _printerList = _discoveryManager.MatchingIpV4Address(value);
                }
                else if (type == "IPv6Address")
                {
                    // Search for printers with a matching ip address
                    _printerList = _discoveryManager.MatchingIpV6Address(value);
                }
                else if (type == "HardwareAddress")
                {
                    // Search for printers with a matching hardware id
                    _printerList = _discoveryManager.MatchingHardwareID(value);
                }
                else if (type == "Hostname")
                {
                    // Search for printers with a matching host name
                    _printerList = _discoveryManager.MatchingHostName(value);
                }
                else
                {
                    // Display all discovered printers regardless of connection type
                    _printerList = _discoveryManager.AllNetworkPrinterList;
                }

                // The data file serializes from this property, so it must be set before SaveFile;
                // any type not listed above, including an empty one, falls through to the full
                // network list.
                _printerDataFile.PrinterList = _printerList;
                
                // Returning here skips the save, and since Initialize already moved an older
                // printers.json to the backup name, no printers.json is left in the temp folder.
                if (_printerList.Count == 0) 
                {
                    // No Printers Found
                    result = false;
                    return "";
                }
                

                // Save printers to json file
                result = _printerDataFile.SaveFile();
            } 
            catch (Exception ex)
            {
                // Only the message is logged; a failed Initialize shows up here as the
                // InvalidOperationException that SaveFile rethrows, and the method then returns an
                // empty string.
                _log.Debug("Start Discovery exception: {0}", ex.Message);
            }
            
            // Reached after a save and also after a logged exception; only a successful save
            // returns the path, anything else the empty string that Main prints as nothing.
            return result ? _printerDataFile.FileName : "";
        }
        #endregion
    }

    /// <summary>
    /// Flat record that becomes one JSON object per printer; with null values ignored by the
    /// serializer, unset host name or hardware address fields are left out of the file.
    /// </summary>
    public class Installer_NetworkPrinter
    {
        public string ModelName { get; set; } = null;
        public string IPv4Address { get; set; } = null;
        public string HostName { get; set; } = null;
        public string DomainName { get; set; } = null;
        public string HardwareAddress { get; set; } = null;
        /// <summary>
        /// ConvertPrinterData always writes 0 here, so every saved entry carries the same index.
        /// </summary>
        public int Index { get; set; } = 0;
        public string IPv6Addresses { get; set; } = null;
        /// <summary>
        /// Also always 0 after conversion, even when an IPv6 address string is present.
        /// </summary>
        public uint numIPv6Addresses { get; set; } = 0;
    }

    /// <summary>
    /// Defines the structure of a Printer entity.
    /// </summary>
    public class PrinterData
    {
        /// <summary>
        /// Enumeration of the possible printer discovery methods.
        /// </summary>
        public enum DiscoveryType
        {
            /// <summary>
            /// Printer was discovered using mDNS.
            /// </summary>
            Mdns = 0,

            /// <summary>
            /// Printer was discovered using Multi-point Layer.
            /// </summary>
            Mpl,

            /// <summary>
            /// Printer was added manually via Add Printer
            /// </summary>
            Manual
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrinterData"/> class.
        /// </summary>
        /// <param name="modelName">Model name. Full name i.e. HP Color LaserJet Pro MFP M477fdw</param>
        /// <param name="hostName">Host name.</param>
        /// <param name="displayName">Display name.</param>
        /// <param name="ipAddress">IP address.</param>
        /// <param name="ipv6Address">IPv6 address.</param>
        /// <param name="uuid">UUID address or PHUUID.</param>
        /// <param name="textRecord">mDNS text record.</param>
        /// <param name="rawTextRecord">Raw mDNS text record.</param>
        /// <param name="ippData">Printer attributes retrieved via IPP.</param>
        /// <param name="comment">Comment.</param>
        /// <param name="discoveryMethod">Discovery method.</param>
        /// <param name="services">Gets or sets the list of device services. Used for mDNS and Mpl.</param>
        public PrinterData(
            string modelName,
            string hostName,
            string displayName,
            string ipAddress,
            string ipv6Address,
            string uuid,
            List<string> textRecord,
            string rawTextRecord,
            Dictionary<string, string> ippData,
            string comment,
            DiscoveryType discoveryMethod,
            List<string> services)
        {
            ModelName = modelName;
            HostName = hostName;
            DisplayName = displayName;
            IpAddress = ipAddress;
            Ipv6Address = ipv6Address;
            // Hyphens are removed so that, for example, "12ab-34cd" is stored as "12ab34cd"; a
            // null UUID stays null.
            Uuid = uuid?.Replace("-", "");
            // This constructor always leaves domain and hardware address empty; it takes no
            // parameters for them.
            DomainName = "";
            HardwareAddress = "";
            TextRecord = textRecord;
            RawTextRecord = rawTextRecord;
            // A missing IPP dictionary becomes an empty one, so IppAttributes is never null after
            // construction.
            IppAttributes = ippData ?? new Dictionary<string, string>();
            Comment = comment;
            DiscoveryMethod = discoveryMethod;
            Services = services;
        }

        /// <summary>
        /// Gets the model name.
        /// </summary>
        public string ModelName { get; private set; }

        /// <summary>
        /// Gets the host name.
        /// </summary>
        public string HostName { get; private set; }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Gets the IP address.
        /// </summary>
        public string IpAddress { get; private set; }

        /// <summary>
        /// Gets the IPv6 address.
        /// </summary>
        public string Ipv6Address { get; private set; }

        /// <summary>
        /// Gets the UUID address.
        /// </summary>
        public string Uuid { get; private set; }

        /// <summary>
        /// Gets the Domain name.
        /// </summary>
        public string DomainName { get; private set; }

        /// <summary>
        /// Gets the HW address.
        /// </summary>
        public string HardwareAddress { get; private set; }

        /// <summary>
        /// Gets the mDNS Text Record information.
        /// </summary>
        public List<string> TextRecord { get; private set; }

        /// <summary>
        /// Gets the raw mDNS Text Record information.
        /// </summary>
        public string RawTextRecord { get; private set; }

        /// <summary>
        /// Gets the printer attributes retrieved via IPP.
        /// </summary>
        public Dictionary<string, string> IppAttributes { get; private set; }

        /// <summary>
        /// Gets the printer comments.
        /// </summary>
        public string Comment { get; private set; }

        /// <summary>
        /// Gets or sets the discovery method.
        /// </summary>
        public DiscoveryType DiscoveryMethod { get; set; }
        
        /// <summary>
        /// Gets or sets the list of Manager Discovery device services.
        /// </summary>
        public List<string> Services { get; set; }
    }
    /// <summary>
    /// Keeps the discovered device list and writes it to printers.json in the temp folder; every
    /// public operation except SetFilePath needs a successful Initialize first and throws
    /// InvalidOperationException otherwise.
    /// </summary>
    public class PrinterDataFile
    {
        #region Static fields

        /// <summary>
        /// Only declared here; the file path comes from the system temp folder in SetFilePath.
        /// </summary>
        private const string APP_FOLDER_NAME = "output";
        private const string DATA_FILE_NAME = "printers";
        private const string DATA_FILE_EXTENSION = ".json";

        #endregion

        #region Member fields
        private readonly IEventAggregator _eventAggregator;

        // for storing printer discovered list into json
        private List<Installer_NetworkPrinter> _installerPrinterList;
        
        /// <summary>
        /// Static logger shared by all instances of this class.
        /// </summary>
        private static readonly Logger _log = LogManager.GetLogger("HP.Common.PrinterDataFile");

        #endregion;

        #region Constructor

        /// <summary>
        /// A null aggregator is accepted and simply not subscribed to; the error paths below still
        /// publish through the field.
        /// </summary>
        public PrinterDataFile(IEventAggregator eventAggregator)
        {
            if (eventAggregator != null)
            {
                _eventAggregator = eventAggregator;
                _eventAggregator.Subscribe(this);
            }

            // Stays false until Initialize completes both the write probe and the backup step.
            this.IsInitialized = false;
        }

        #endregion;

        #region Properties

        public List<IHpDevice> PrinterList { get; set; }

        public bool IsInitialized { get; set; }

        public string FilePath { get; private set; }

        /// <summary>
        /// To be used by handler choosing what file to load
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Any additional settings
        /// </summary>
        public Dictionary<string, string> Settings { get; private set; }

        #endregion;

        #region Initialization
        /// <summary>
        /// Sets the path, checks the folder is writable by creating and deleting test.txt, moves
        /// any old data file to a .bak name, then creates empty lists; only
        /// UnauthorizedAccessException is caught, and on it the method returns with IsInitialized
        /// false.
        /// </summary>
        public void Initialize()
        {
            
            this.IsInitialized = false;

            this.SetFilePath();

            // Test write file in the data directory
            try
            {
                // Close is needed because File.Create returns an open stream, and Delete on the
                // next line would fail while it is still open.
                File.Create(Path.Combine(this.FilePath, "test.txt")).Close();
                File.Delete(Path.Combine(this.FilePath, "test.txt"));
            }
            catch (UnauthorizedAccessException exceptionObj)
            {
                _log.Error(exceptionObj.ToString(), "Exception writing file {0}", this.FileName);
                var errorMsg = exceptionObj.Message + " - Unable to write file : " + this.FileName;

                _eventAggregator.PublishOnCurrentThreadAsync(errorMsg);

                return;
            }

            if (File.Exists(this.FileName))
            {
                // Replace acts on the whole path string, so for example a temp path ending in
                // printers.json becomes the same path ending in printers.json.bak.
                string oldFileName = this.FileName.Replace("json", "json.bak");
                try
                {
                    // A previous backup is deleted first because File.Move fails when the target
                    // already exists.
                    if(File.Exists(oldFileName))
                    {
                        File.Delete(oldFileName);
                    }
                    File.Move(this.FileName, oldFileName);
                }
                catch (UnauthorizedAccessException exceptionObj)
                {
                    _log.Error(exceptionObj.ToString(), "Exception deleting or backing up file {0}", oldFileName);
                    var errorMsg = exceptionObj.Message + " - Unable to delete or backup file : " + oldFileName;

                    _eventAggregator.PublishOnCurrentThreadAsync(errorMsg);

                    return;
                }
            }

            // The installer list is created only here, so every later ConvertPrinterList call
            // appends to whatever earlier calls added.
            this.PrinterList = new List<IHpDevice>();
            this._installerPrinterList = new List<Installer_NetworkPrinter>();
            this.IsInitialized = true;
        }

        /// <summary>
        /// Sets the folder and name of the printer data file in the temp folder.
        /// </summary>
        public void SetFilePath()
        {
            // The temp path ends with a directory separator, and Path.Combine joins it with
            // printers.json.
            this.FilePath = Path.GetTempPath();
            this.FileName = Path.Combine(this.FilePath, DATA_FILE_NAME + DATA_FILE_EXTENSION);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Adds a device unless another entry already has an IpAddress equal to it under the !=
        /// operator; a device whose address text is null or empty throws ArgumentException.
        /// </summary>
        public void AddPrinter(IHpDevice printer)
        {
            if (!this.IsInitialized)
            {
                throw new InvalidOperationException("Initialize() must be called before calling this method.");
            }

            // The null-conditional operator makes a missing address produce null text, so both a
            // null address and one that prints as empty are rejected.
            if (string.IsNullOrEmpty(printer.IpAddress?.ToString()))
            {
                throw new ArgumentException("Printer IP Address can not be null or empty.");
            }

            if (this.PrinterList.All(a => a.IpAddress != printer.IpAddress))
            {
                this.PrinterList.Add(printer);
            }
        }

        /// <summary>
        /// Saves the collection to file.
        /// </summary>
        /// <returns></returns>
        public bool SaveFile()
        {
            // Returns true both after writing and when there is nothing to write; returns false
            // after logging and publishing a write or save error.
            try
            {
                if (!this.IsInitialized)
                {
                    throw new InvalidOperationException("Initialize() must be called before calling this method.");
                }

                // With a null or empty list nothing is written and the method still reaches return
                // true; for example, zero devices means no file and a true result.
                if (this.PrinterList != null && this.PrinterList.Any())
                {
                    // Filters and converts the devices into _installerPrinterList, which is what
                    // actually gets serialized.
                    ConvertPrinterList();
                    
                    var settings = new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.Indented
                    };

                    // NullValueHandling.Ignore drops null properties, and Indented gives one
                    // property per line.
                    var json = JsonConvert.SerializeObject(_installerPrinterList, settings);
                    if(File.Exists(this.FileName))
                    {
                        File.Delete(this.FileName);
                    }
                    File.WriteAllText(this.FileName, json);
                }
            }
            catch (InvalidOperationException)
            {
                // Rethrown so a missing Initialize reaches the caller instead of being turned into
                // a false result by the general catch below.
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                _log.Error(ex.ToString(), "Exception writing file {0}", this.FileName);
                var errorMsg = ex.Message + " - Unable to write file : " + this.FileName;
                _eventAggregator.PublishOnCurrentThreadAsync(errorMsg);
                return false;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString(), "Exception encountered saving file {0}", this.FileName);
                var errorMsg = ex.Message + " - Unable to save file : " + this.FileName;
                _eventAggregator.PublishOnCurrentThreadAsync(errorMsg);
                return false;
            }

            // Reached when the write succeeded or there was nothing to write.
            return true;
        }

        /// <summary>
        /// Saves the list of failed printers to file.
        /// </summary>
        public void SavePrinterFailedFile(List<IHpDevice> printerFailedList)
        {
            // Same checks and error handling as SaveFile, but serializes the given IHpDevice
            // objects directly, without conversion, into a fixed second file in the same folder,
            // and returns nothing.
            try
            {
                if (!IsInitialized)
                {
                    throw new InvalidOperationException("Initialize() must be called before calling this method.");
                }

                if (printerFailedList != null && printerFailedList.Any())
                {
                    var settings = new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.Indented
                    };
                    // Uses FilePath from SetFilePath, so the failed list sits next to
                    // printers.json.
                    string filename = Path.Combine(FilePath, "ipp_failed_printers.json");
                    var json = JsonConvert.SerializeObject(printerFailedList, settings);
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                    File.WriteAllText(filename, json);
                }
            }
            catch (InvalidOperationException)
            {
                // Lets the InvalidOperationException for a missing Initialize reach the caller;
                // all other exceptions below are logged, published and swallowed.
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                _log.Error(ex.ToString(), "Exception writing file {0}", FileName);
                var errorMsg = ex.Message + " - Unable to write file : " + FileName;
                _eventAggregator.PublishOnCurrentThreadAsync(errorMsg);
                return;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString(), "Exception encountered saving file {0}", FileName);
                var errorMsg = ex.Message + " - Unable to save file : " + FileName;
                _eventAggregator.PublishOnCurrentThreadAsync(errorMsg);
                return;
            }
        }

        /// <summary>
        /// Removes multiple printers based on their specified addresses.
        /// </summary>
        /// <param name="addresses"></param>
        public void RemovePrinters(List<string> addresses)
        {
            // A null list is accepted and removes nothing; each address is handled by
            // RemovePrinter, which ignores addresses it cannot find.
            if (!this.IsInitialized)
            {
                throw new InvalidOperationException("Initialize() must be called before calling this method.");
            }

            if (addresses != null)
            {
                foreach (var address in addresses)
                {
                    this.RemovePrinter(address);
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Skips devices with no model name or with neither address; a device with a model and only
        /// an IPv6 address is kept.
        /// </summary>
        private void ConvertPrinterList()
        {
            
            foreach (var printer in PrinterList)
            {
                // Both address checks use null, so a device needs only one of the two addresses to
                // be converted.
                if(string.IsNullOrEmpty(printer.ModelName) || (printer.IpAddress == null && printer.IpV6Address == null))
                {
                    continue;
                }
                
                _installerPrinterList.Add(ConvertPrinterData(printer));
            }
        }

        /// <summary>
        /// Copies the model, host name and hardware address and turns the addresses into text;
        /// DomainName, Index and numIPv6Addresses get fixed values.
        /// </summary>
        private Installer_NetworkPrinter ConvertPrinterData(IHpDevice printer)
        {
            Installer_NetworkPrinter results = new Installer_NetworkPrinter();
            results.ModelName = printer.ModelName;
            if(printer.IpAddress != null)
            {
                // Without an IPv4 address the field holds the literal text IPv6 instead of an
                // address, so readers of the JSON can tell IPv6-only entries apart.
                results.IPv4Address = printer.IpAddress.ToString();
            }
            else
                results.IPv4Address = "IPv6";
            
            results.HostName = printer.HostName;
            results.DomainName = "";
            results.HardwareAddress = printer.HardwareAddress;
            results.Index = 0;
            if (printer.IpV6Address != null)
            {
                results.IPv6Addresses = printer.IpV6Address.ToString();
            }
            else
                results.IPv6Addresses = "";
            
            results.numIPv6Addresses = 0;

            return results;
        }

        /// <summary>
        /// PrinterExists runs first so that First below never throws for an unknown address; only
        /// the first matching device is removed.
        /// </summary>
        private void RemovePrinter(string address)
        {
            if (!this.PrinterExists(address))
            {
                return;
            }

            // Calls Equals on the device's IpAddress with the string, the same comparison
            // ObjectsMatch makes for a non-null address.
            var printer = this.PrinterList.First(device => device.IpAddress.Equals(address));

            this.PrinterList.Remove(printer);
        }

        /// <summary>
        /// Scans PrinterList in order and stops at the first device whose IpAddress matches through
        /// ObjectsMatch; an empty list gives false.
        /// </summary>
        private bool PrinterExists(string address)
        {
            var printerexists = false;

            foreach (var option in
                from printer in this.PrinterList
                select ObjectsMatch(printer.IpAddress, address))
            {
                printerexists = option;
                if (printerexists)
                {
                    break;
                }
            }

            return printerexists;
        }

        /// <summary>
        /// By default, object.Equals() is reference-based.  I need value-based.
        /// </summary>
        private static bool ObjectsMatch(object a, object b)
        {
            // When a is not null the result is a.Equals(b), so a's own Equals override decides;
            // when a is null the result is true only if b is also null, so ObjectsMatch(null,
            // null) is true.
            if (a != null)
            {
                if (a.Equals(b))
                {
                    return true;
                }
            }
            else
            {
                if (b == null)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
    /// <summary>
    /// Command-line entry point: the first argument picks the selection type, and the four matching
    /// types require exactly one more argument.
    /// </summary>
    class Program
    {
        #region Main Application Entry
        static int Main(string[] args)
        {
            string discoverResults = "";
            string type = "";
            string value = "";
            // Created before the arguments are checked, so initialization, including moving
            // printers.json aside, happens even when Main then returns 0 for missing arguments.
            DiscoverPrinter dp = new DiscoverPrinter();

            if (args.Count() > 0)
            {
                type = args[0];
            }

            // Other types, including none at all, need no value and are passed on with an empty
            // one.
            if (type == "IPv4Address" || type == "IPv6Address" || type == "HardwareAddress" || type == "Hostname")
            {
                // For example, "Hostname" alone or "Hostname a b" returns 0 without discovery;
                // "Hostname a" runs it with value a.
                if (args.Count() == 2)
                {
                    value = args[1];
                }
                else return 0;
            }

            // StartDiscovery catches its own exceptions, so this catch only sees failures that
            // escape it.
            try
            {
                discoverResults = dp.StartDiscovery(type, value);
            } 
            catch (Exception)
            {
                discoverResults = "";
                return 0;
            }
            // Standard output is rewrapped with AutoFlush so the written text is flushed at once,
            // since the writer is never disposed.
            var standardOutput = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            Console.SetOut(standardOutput);
            // Writes the path with no newline; on no result it writes nothing but still returns 1.
            Console.Write(discoverResults);
            return 1;
            
        }
        #endregion
    }
}
