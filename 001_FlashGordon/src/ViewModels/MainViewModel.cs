/*
 * View model behind the main window. The user picks a .dfu firmware file and chooses a PCB name
 * and revision; in Online mode these choices are fetched from the repository for that firmware.
 * The user can also enter a serial, then runs the flash service, whose text output PrintToLog
 * routes into progress, status and the log box. USB connect and disconnect events set
 * deviceConnected. Together with the flash service's IsBusy flag and the validity of the PCB
 * fields, that flag decides which commands can run. An inactivity timer periodically reminds the
 * user to check the settings.
 */
using FlashGordon.Models;
using FlashGordon.Repositories;
using FlashGordon.Services;
using FlashGordon.Utils;
using Solvotec.Logging;
using Solvotec.MVVM;
using Solvotec.MVVM.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FlashGordon.ViewModels
{
    public class MainViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Minutes between inactivity reminders; the constructor turns this into the timer interval
        /// with TimeSpan.FromMinutes.
        /// </summary>
        private const int INACTIVITY_TIMEOUT = 5;

        private readonly Config config;
        private readonly IFlashService flashService;
        private readonly IUSBService usbService;
        private readonly IPcbNameRepository pcbNameRepository;
        private string firmwareName;
        private string firmwarePath;
        private string logText;
        private double progress;
        private string status;
        private string connectionStatus;
        private bool deviceConnected;
        private string pcbName;
        private string pcbRev;
        private string newSerial;
        private string error;
        private bool enableGUI;
        /// <summary>
        /// Holds the name-to-revision data last fetched in Online mode. PopulateRevisions reads it,
        /// so it must be filled before PCBName is set to a non-empty value.
        /// </summary>
        private IEnumerable<PcbNameRevision> pcbNameRevisions { get; set; }
        private bool flashFailed;
        private int flashCounter;

        public ObservableCollection<string> PcbNames
        {
            get => pcbNames;
            set
            {
                pcbNames = value;
                NotifyChange();
            }
        }

        public ObservableCollection<string> PcbRevs
        {
            get => pcbRevs;
            set
            {
                pcbRevs = value;
                NotifyChange();
            }
        }

        private ObservableCollection<string> pcbNames;
        private ObservableCollection<string> pcbRevs;
        private readonly ILogger logger;
        private readonly DispatcherTimer inactivityTimer;

        public string Title => $"Flash Gordon ({ModeString}) v{config.Version} - © {DateTime.Now.Year} Valnenor AB";

        /// <summary>
        /// ShowOtpUI and ShowOnlineUI compare the single config.Mode value against two different
        /// modes, so at most one of them is true.
        /// </summary>
        public bool ShowOtpUI => config.Mode == PrgMode.OTP;
        public bool ShowOnlineUI => config.Mode == PrgMode.Online;
        public string FlashTitle => "3. FLASHA";
        public bool AllowSerialChange => config.AllowSerialChange;

        public string FirmwareName
        {
            get => firmwareName;
            set
            {
                firmwareName = value;
                NotifyChange();
            }
        }

        public string LogText
        {
            get => logText;
            set
            {
                logText = value;
                NotifyChange();
            }
        }

        public double Progress
        {
            get => progress;
            set
            {
                progress = value;
                NotifyChange();
            }
        }

        public string Status
        {
            get => status;
            set
            {
                status = value;
                NotifyChange();
            }
        }

        public string PCBName
        {
            get => pcbName;
            set
            {
                pcbName = value;
                // Only Online mode has fetched revision data, so only in that mode does choosing a
                // name refill the revision list.
                if (config.Mode == PrgMode.Online)
                {
                    PopulateRevisions(value);
                }
                NotifyChange();
            }
        }

        private void PopulateRevisions(string value)
        {
            // An empty or whitespace name leaves PcbRevs unchanged, which is what happens when
            // OnBrowseCommand clears PCBName.
            if (!string.IsNullOrWhiteSpace(value))
            {
                var pcbNameRevision = pcbNameRevisions.SingleOrDefault(x => x.PcbName == value);
                PcbRevs = new ObservableCollection<string>(pcbNameRevision.PcbRevisions);
            }
        }

        public string PCBRev
        {
            get => pcbRev;
            set
            {
                pcbRev = value;
                NotifyChange();
            }
        }

        public string NewSerial
        {
            get => newSerial;
            set
            {
                newSerial = value;
                NotifyChange();
            }
        }

        public string ConnectionStatus
        {
            get => connectionStatus;
            set
            {
                connectionStatus = value;
                NotifyChange();
                // A connection change alters deviceConnected, which the Flash and Read OTP
                // CanExecute checks use, so WPF is asked to requery every command.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool EnableGUI
        {
            get => enableGUI;
            set
            {
                enableGUI = value;
                NotifyChange();
            }
        }

        /// <summary>
        /// Returns the message from the most recent indexer call, not a summary of all fields.
        /// </summary>
        public string Error => error;

        public bool FlashFailed
        {
            get => flashFailed;
            set
            {
                flashFailed = value;
                NotifyChange();
            }
        }

        public int FlashCounter
        {
            get => flashCounter;
            set
            {
                flashCounter = value;
                NotifyChange();
            }
        }

        public string ModeString => config.Mode.ToString();

        public string this[string columnName]
        {
            get
            {
                // Reset on every call, so any property other than PCBName and PCBRev reports no
                // error.
                error = string.Empty;
                switch (columnName)
                {
                    case nameof(PCBName):
                        // Emptiness is checked before ASCII, so an empty name gets the must-select
                        // message rather than the ASCII one.
                        if (string.IsNullOrEmpty(pcbName))
                        {
                            error = "MÅSTE VÄLJAS";
                        }
                        else if (!pcbName.IsASCII())
                        {
                            error = "ENDAST ASCII";
                        }
                        break;
                    case nameof(PCBRev):
                        if (string.IsNullOrEmpty(pcbRev))
                        {
                            error = "MÅSTE VÄLJAS";
                        }
                        else if (!pcbRev.IsASCII())
                        {
                            error = "ENDAST ASCII";
                        }
                        break;
                }

                return error;
            }
        }

        public ICommand BrowseCommand { get; private set; }
        public ICommand FlashCommand { get; private set; }
        public ICommand DriversCommand { get; private set; }
        public ICommand ReadOTPCommand { get; private set; }
        public ICommand ResetCounterCommand { get; private set; }

        public MainViewModel(Config config, IUSBService usbService, IFlashService flashService, IPcbNameRepository pcbNameRepository)
        {
            this.config = config;
            this.flashService = flashService;
            this.usbService = usbService;
            this.pcbNameRepository = pcbNameRepository;
            this.usbService.OnConnect += usbService_OnConnect;
            this.usbService.OnDisconnect += usbService_OnDisconnect;

            logger = this.GetLogger();

            // The timer is created enabled, so the reminder interval starts counting at
            // construction; DispatcherTimer ticks run on the UI thread.
            inactivityTimer = new DispatcherTimer
            {
                IsEnabled = true,
                Interval = TimeSpan.FromMinutes(INACTIVITY_TIMEOUT)
            };
            inactivityTimer.Tick += InactivityTimer_Tick;

            // Commands 
            BrowseCommand = new RelayCommand(OnBrowseCommand, OnCanBrowseCommand);
            FlashCommand = new RelayCommand(OnFlashCommand, OnCanFlashCommand);
            DriversCommand = new RelayCommand(OnDriversCommand, OnCanDriversCommand);
            ReadOTPCommand = new RelayCommand(OnReadOTPCommand, OnCanReadOTPCommand);
            // The counter can only be reset while no flash is running.
            ResetCounterCommand = new RelayCommand(() => FlashCounter = 0, () => !this.flashService.IsBusy);
            EnableGUI = true;
        }

        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            // The reminder only appears once firmware, PCB name and revision are all set, that is,
            // when a flash could start with settings possibly left from earlier. With incomplete
            // settings the timer simply keeps going.
            if (!string.IsNullOrWhiteSpace(firmwareName) && IsValid(pcbName) && IsValid(pcbRev))
            {
                // Stopped while the modal message box is open so no further reminders queue up,
                // then restarted after it closes.
                inactivityTimer.Stop();
                Service<IMessageVisualizer>().Show("Vänligen kontrollera inställningarna!", "Inaktivitet", MessageBoxButton.OK, MessageBoxImage.Warning);
                inactivityTimer.Start();
            }
            else
            {
                inactivityTimer.Start();
            }
        }

        private void usbService_OnDisconnect(object sender, EventArgs e)
        {
            // Clearing deviceConnected disables Flash and Read OTP on the next command requery.
            ConnectionStatus = "";
            deviceConnected = false;
        }

        private void usbService_OnConnect(object sender, EventArgs e)
        {
            ConnectionStatus = "ENHET ANSLUTEN";
            deviceConnected = true;
        }

        public void PrintToLog(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Any text holding a number followed by % is treated only as progress. For example,
            // "Download ... 45%" sets Progress to 45 and returns, so the text is neither shown in
            // the log box nor written to the debug log.
            var match = Regex.Match(text, @"(\d+)%");
            if (match.Success) // Filtrera progress %
            {
                var prc = int.Parse(match.Groups[1].Value);
                DispatchService.Invoke(() => Progress = prc);
                return;
            }

            bool handled = false;
            // Keyword checks are case-insensitive. A matched text becomes the status, in two cases
            // replaced by a fixed message, and is logged at Info level.
            if (text.ToUpperInvariant().Contains("IMAGE FOR ALTERNATE SETTING"))
            {
                Status = text;
                logger.Info(text);
                handled = true;
            }
            else if (text.ToUpperInvariant().Contains("DEVICE DISCONNECTS, ERASES FLASH AND RESETS NOW"))
            {
                Status = "TAR BORT LÄSSKYDDET, VÄNTAR 30 SEKUNDER";
                logger.Info(text);
                handled = true;
            }
            else if (text.ToUpperInvariant().Contains("PARSING ELEMENT"))
            {
                Status = text;
                logger.Info(text);
                handled = true;
            }
            else if (text.ToUpperInvariant().Contains("DONE PARSING DFUSE FILE"))
            {
                Status = "FLASHNING KLAR!";
                logger.Info(text);
                handled = true;
            }

            // Prefix checks are case-sensitive and run after the keyword checks, so a text
            // matching both sets the status to its own text.
            if (text.StartsWith("OTP:") || text.StartsWith("DATA:") || text.StartsWith("FLASHNING") || text.StartsWith("OB:"))
            {
                Status = text;
                handled = true;
            }


            // Only recognised texts reach the visible log. LogText is appended through
            // DispatchService, like Progress, so callbacks can arrive from the flash service's
            // thread.
            if (handled)
            {
                DispatchService.Invoke(() =>
                {
                    LogText += text + Environment.NewLine;
                });
            }


            // Every non-empty text that is not progress is written at Debug level, whether handled
            // or not.
            logger.Debug(text);
        }

        private void OnBrowseCommand()
        {
            var FILTER = "*.dfu";
            var result = Service<IBrowseVisualizer>().Show("Välj Firmware att flasha", $"Firmware|{FILTER}", out var selectedPath);

            // A null dialog result is treated like cancel; only a confirmed selection resets the
            // form.
            if (result != null && result.Value)
            {
                firmwarePath = selectedPath;
                FirmwareName = Path.GetFileName(selectedPath);
                logger.InfoFormat("User loaded firmware file: \"{0}\"", selectedPath);

                // Choosing new firmware clears the PCB fields, serial, lists, counter and status,
                // so values chosen for the previous firmware cannot carry over to the next flash.
                PCBName = string.Empty;
                PCBRev = string.Empty;
                NewSerial = string.Empty;

                pcbNames?.Clear();
                pcbRevs?.Clear();
                EnableGUI = true;
                FlashCounter = 0;
                Status = string.Empty;

                // For ONLINE Programmer
                if (config.Mode == PrgMode.Online)
                {
                    // The fetch runs on a background task so the dialog returns at once;
                    // exceptions are caught inside GetPcbNameAndRevisions.
                    Task.Run(async () =>
                    {
                        await GetPcbNameAndRevisions();
                    });
                }
            }
        }

        private async Task GetPcbNameAndRevisions()
        {
            try
            {
                UpdateStatus(false, "Hämtar PCB & Revision från WebApi ...");

                // Stored before PcbNames is published, so that picking a name from the list can
                // find its revisions.
                pcbNameRevisions = await pcbNameRepository.GetPcbNameRevisionsAsync(FirmwareName);

                PcbNames = new ObservableCollection<string>
                (
                    pcbNameRevisions.Select(x => x.PcbName)
                );

                Status = string.Empty;
                // An empty result is shown as a failed status naming the firmware.
                if (PcbNames.Count() == 0)
                {
                    UpdateStatus(true, "Ingen PCB hittades för firmware: " + FirmwareName);
                }
            }
            catch (Exception ex)
            {
                // Any fetch failure is shown as an error status carrying the exception message
                // instead of propagating.
                UpdateStatus(true, ex.Message);
            }
        }

        private void UpdateStatus(bool error, string txt)
        {
            // FlashFailed also serves as the error flag for status messages that have nothing to
            // do with flashing.
            FlashFailed = error;
            Status = txt;
        }

        private bool OnCanBrowseCommand() => !flashService.IsBusy;

        private async void OnFlashCommand()
        {
            // The GUI is disabled and the reminder timer stopped for the whole flash; both are
            // restored after the await, whatever the result.
            FlashFailed = false;
            EnableGUI = false;
            inactivityTimer.Stop();
            LogText = string.Empty;
            Progress = 0;
            logger.Info($"OnFlashCommand");
            
            // Only try to convert if not empty
            long serial = -1;
            // The serial is -1 when serial changes are not allowed, when the field is blank or
            // when it does not parse. For example, "12ab" gives -1 while "1234" gives 1234.
            if (config.AllowSerialChange && !string.IsNullOrWhiteSpace(NewSerial))
            {
                if (!long.TryParse(NewSerial, out serial))
                {
                    serial = -1;
                }
            }

            var result = await flashService.Flash(firmwarePath, pcbName, pcbRev, serial, PrintToLog);
            EnableGUI = true;
            // Any result other than Ok counts as failure, and only an Ok flash increments
            // FlashCounter.
            FlashFailed = result != FlashResult.Ok;
            if (!FlashFailed)
            {
                FlashCounter++;
            }

            // Progress is set to 100 even after a failure, marking the run as finished.
            Progress = 100;
            inactivityTimer.Start();
            // Asks WPF to requery so that commands depending on IsBusy, such as Browse and
            // Drivers, re-enable now that the flash has ended.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Every mode needs the PCB name and revision to be non-empty ASCII.
        /// </summary>
        private bool OnCanFlashCommand()
        {
            // Besides valid PCB fields, flashing also needs a connected device, a chosen firmware
            // file and an idle flash service.
            return deviceConnected && !string.IsNullOrWhiteSpace(firmwareName) && !flashService.IsBusy && IsValid(pcbName) && IsValid(pcbRev);
        }

        private bool OnCanDriversCommand() => !flashService.IsBusy;
        private bool OnCanReadOTPCommand() => deviceConnected && !flashService.IsBusy;

        private void OnDriversCommand()
        {
            // Starts the driver installer executable from a drivers folder beside the application.
            Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) , "drivers", "zadig-2.7.exe"));
        }

        private async void OnReadOTPCommand()
        {
            EnableGUI = false;
            var result = await flashService.ReadOTP(PrintToLog);
            // A null result means no OTP entry was returned. The message starts with OTP:, so
            // PrintToLog shows it in the log box.
            if(result == null)
            {
                PrintToLog("OTP: Inget OTP alt. lässkyddad! (eller fel drivrutin?)");
                Status = "Ingen OTP-information hittades! (lässkyddad eller fel drivrutin?)";

            }
            else
            {
                // The checksum text comes from the entry's own IsValid check, and the summary
                // starts with OTP: so PrintToLog also shows it in the log box.
                var checksum = result.IsValid() ? "OK" : "Error";
                var txt = $"OTP: Block #: {result.Index} PCB: {result.PCBName} Rev: {result.PCBRev} S/N: {result.Serial} ChkSum: {checksum}";
                PrintToLog(txt);
                Status = txt;
                logger.Info(txt);
            }
            EnableGUI = true;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Null, empty or non-ASCII values fail, the same rule the indexer applies to the PCB
        /// fields.
        /// </summary>
        private bool IsValid(string prop)
        {
            return !string.IsNullOrEmpty(prop) && prop.IsASCII();
        }
    }
}
