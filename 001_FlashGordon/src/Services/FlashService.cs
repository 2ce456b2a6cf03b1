/*
 * Runs one board's programming job: flash the firmware, then read the OTP area. It then keeps the
 * last identity block or writes and locks a new one and verifies it. Finally it read-protects the
 * flash unless the firmware name starts with DHP. Config.Mode gates the OTP part: Basic never
 * writes OTP, OTP and Online do, and only Online posts log lines. IsBusy is set at the start of
 * Flash and cleared in Exit, which every return path of Flash calls. ReadOTP is public and is also
 * reused by Flash for the final check.
 */
using FlashGordon.Models;
using FlashGordon.Repositories;
using Solvotec.Logging;
using Solvotec.MVVM.UI;
using System;
using System.IO;
using System.Threading.Tasks;

namespace FlashGordon.Services
{
    public class FlashService : IFlashService {


        readonly Config config;
        readonly IProgrammerService prgService;
        readonly IOTPService otpService;
        readonly IDataService dataService;
        readonly IOBService obService;
        readonly IMessageVisualizer messageVisualizer;
        readonly IPcbNameRepository _pcbNameRepository;
        readonly ILogger logger;

        /// <summary>
        /// True from the start of Flash until Exit; ReadOTP sets it for its own run and then
        /// restores the earlier value.
        /// </summary>
        public bool IsBusy { get; private set; }

        public FlashService(
            Config config,
            IProgrammerService prgService,
            IOTPService otpService,
            IDataService dataService,
            IOBService obService,
            IMessageVisualizer messageVisualizer,
            IPcbNameRepository pcbNameRepository) {

            this.config = config;

            this.prgService = prgService;
            this.otpService = otpService;
            this.dataService = dataService;
            this.obService = obService;
            this.messageVisualizer = messageVisualizer;
            _pcbNameRepository = pcbNameRepository;

            this.logger = this.GetLogger();
        }

        public async Task<FlashResult> Flash(
            string firmware,
            string pcbName,
            string pcbRev,
            long serialOverride,
            System.Action<string> output) {

            IsBusy = true;

            // If filename does not start with DHP => RDP = lock
            bool rdp = !Path.GetFileName(firmware).ToUpper().StartsWith("DHP");

            // -1 asks OTPEntry to generate a serial. Only a valid existing block below changes it,
            // so serialOverride has no effect on a board without one.
            var existingSerial = -1L;

            // 1. Flash HEX
            if(await prgService.Flash(firmware, output) != FlashResult.Ok) {

                output("FLASHNING MISSLYCKADES!");
                logger.Error("Failed to flash!");
                // A failed flash is not followed by read protection.
                await Exit(false, output);
                return FlashResult.Error;
            }

            // 2. Read OTP
            var otpMemory = await prgService.ReadOTPMemory(output);
            // A null read, from any non-Ok DFU result, is treated as a chip without OTP and counts
            // as success.
            if (otpMemory == null) {

                logger.Info("No OTP! Probably STM32F0 (DBA)");
                output("OTP: Saknas, förmodligen STM32F0 (DBA)");
                await Exit(rdp, output);
                return FlashResult.Ok;
            }

            // Get last locked OTP block
            var lastInUse = otpMemory.GetLastLockedBlockIdx();

            if (lastInUse > -1) {
                
                // Output existing block
                var lastEntry = otpMemory.GetBlock(lastInUse);
                // An invalid block still counts as used: the new block goes after it, but its
                // contents are neither reported nor reused.
                if (lastEntry.IsValid()) {

                    var message = $"OTP: Nuvarande block {lastInUse}: {lastEntry.PCBName} {lastEntry.PCBRev} {lastEntry.Serial}";
                    output(message);
                    logger.Info(message);

                    // Basic mode only reports the existing block.
                    if(config.Mode == PrgMode.Basic) {

                        await Exit(rdp, output);
                        return FlashResult.Ok;
                    }

                    // Check if the last used OTP block was the same as input (but the serial is allowed to change)
                    if (lastEntry.IsSame(pcbName, pcbRev)) {

                        // Example: last block ABC/R1/serial 42, input ABC/R1 with override -1 or
                        // 42, returns here without writing.
                        if(serialOverride == -1L || serialOverride == lastEntry.Serial) {

                            output("OTP: Senaste OTP innehåller redan samma PCB/Rev, skriver inget nytt!");
                            logger.Info("Last used OTP block is same as input, not writing a new");
                            await Exit(rdp, output);
                            await PostFlashLog(lastEntry, firmware);
                            return FlashResult.Ok;
                        }
                    }

                    // Ask if the user wants to use the last written block
                    if (serialOverride > 0) {

                        existingSerial = serialOverride;

                        logger.InfoFormat("Setting new serial: {0}", existingSerial);
                    }
                    else {

                        existingSerial = lastEntry.Serial;

                        logger.InfoFormat("Reusing serial: {0}", existingSerial);
                    }

                    var userInputMessage = $"Det finns redan följande information på kortet:{Environment.NewLine}" +
                                            $"{Environment.NewLine}{lastEntry.PCBName}{Environment.NewLine}{Environment.NewLine}" +
                                            $"{lastEntry.PCBRev}{Environment.NewLine}{Environment.NewLine}" +
                                            $"{lastEntry.Serial}{Environment.NewLine}{Environment.NewLine}Vill du BEHÅLLA det?";

                    // Yes keeps the old block and ends successfully; No falls through to write a
                    // new block carrying existingSerial.
                    if(messageVisualizer.Show(
                        System.Windows.Application.Current.MainWindow,
                        userInputMessage,
                        "OTP Information",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes) {

                        output("OTP: Behåller senaste OTP-information!");
                        logger.Info("User kept last used OTP block");
                        await PostFlashLog(lastEntry, firmware);
                        await Exit(rdp, output);
                        return FlashResult.Ok;
                    }
                }
            }

            // Basic mode writes no OTP on a board without a valid block either.
            if(config.Mode == PrgMode.Basic) {

                await Exit(rdp, output);
                return FlashResult.Ok;
            }

            // 3. Verify there are OTP blocks available
            if (lastInUse == 15) {

                output("OTP: Inga lediga OTP-block!");
                logger.Info("No available OTP blocks!");
                await PostFlashLog(existingSerial, pcbName, pcbRev, 15, firmware);
                await Exit(rdp, output);
                return FlashResult.Error;
            }

            // 4. Check if only last block is available
            if(lastInUse == 14) {

                logger.Warn("Only one OTP block left!");

                if (messageVisualizer.Show(
                    "Bara ett OTP-block kvar! Vill du använda det?\nOBS! Dubbelkolla inmatade värden!", 
                    "Endast ett OTP-block kvar!",
                    System.Windows.MessageBoxButton.YesNo, 
                    System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No) {

                    logger.Warn("User cancelled using last block!");
                    await PostFlashLog(existingSerial, pcbName, pcbRev, 14, firmware);
                    await Exit(rdp, output);
                    return FlashResult.Error;
                }

                logger.Info("Using last block available");
            }

            // 5. Write next OTP block
            var newBlockIdx = lastInUse + 1;
            var newBlockMessage = $"OTP: Skapar block {newBlockIdx}: {pcbName} {pcbRev} {(existingSerial == -1 ? "autoSerial" : existingSerial.ToString())}";
            output(newBlockMessage);
            logger.Info(newBlockMessage);

            // Returns a temp file path that this method deletes after locking.
            var newOTPBlockFile = otpService.CreateOTPFile(pcbName, pcbRev, existingSerial);
            var otpAddr = otpService.GetOTPBlockAddress(newBlockIdx);
            // A block that was not written is not locked, which would burn it with wrong content.
            if(await prgService.WriteOTP(newOTPBlockFile, otpAddr, output) != FlashResult.Ok) {

                output("OTP: SKRIVNING MISSLYCKADES!");
                logger.Error("Failed to write OTP block!");
                await Exit(rdp, output);
                return FlashResult.Error;
            }

            // 6. Lock OTP block
            output("OTP: Låster blocket");
            // Writing a 0x00 byte to the block's lock byte marks it locked, which is what
            // GetLastLockedBlockIdx looks for.
            otpAddr = otpService.GetOTPBlockLockAddress(newBlockIdx);
            var otpLockFile = otpService.CreateOTPLockFile();
            await prgService.WriteOTP(otpLockFile, otpAddr, output);

            // Clean up temp files
            try {

                File.Delete(newOTPBlockFile);
                File.Delete(otpLockFile);
            }
            catch (Exception x) {

                // Leftover temp files are only logged at debug level.
                logger.Debug(x);
            }

            // 7. Verify written OTP block
            var writtenEntry = await ReadOTP(output);
            var ok = false;
            if (writtenEntry != null) {
                ok = writtenEntry.IsValid() && writtenEntry.IsSame(pcbName, pcbRev);
            }

            if (ok) {
                output("DATA: SPARAR RESULTATET");
                // Only a verified entry is saved and logged.
                await dataService.Save(writtenEntry, firmware);

                await PostFlashLog(writtenEntry, firmware);
            }

            // 8. Exit
            await Exit(rdp, output);

            if (ok) {

                output("FLASHNING + SKRIVNING AV OTP KLART!");
                logger.Info("All done!");
                return FlashResult.Ok;
            }

            output("FLASHNING KLAR MEN OTP-VERIFIERING MISSLYCKADES!");
            logger.Error("SNAFU: Failed to verify OTP!");
            return FlashResult.Error;
        }

        /// <summary>
        /// Writes the read-protecting option-byte image when asked, then reports completion and
        /// clears IsBusy.
        /// </summary>
        private async Task Exit(bool lockFlash, Action<string> output) {

            if (lockFlash) {

                // Lock flash from reading
                output("OB: LÅSER FLASH FÖR LÄSNING");
                logger.Info("Writing OB with RDP");
                var obFile = obService.CreateOBFileWithRDP();
                var obAddr = obService.GetOBAddress();
                await prgService.WriteOB(obFile, obAddr, output);

                // Cleanup temp files
                try {
                    // The OB temp file is removed after the write; a delete error is only logged.
                    File.Delete(obFile);
                }
                catch (Exception x) {
                    logger.Error(x);
                }
            }

            output("FLASHNING KLAR!");

            IsBusy = false;
        }

        /// <summary>
        /// Returns the highest locked block only when its checksum holds, otherwise null, including
        /// when no OTP could be read.
        /// </summary>
        public async Task<OTPEntry> ReadOTP(Action<string> output) {

            // Flash calls this in step 7 and is still busy afterwards.
            var wasBusy = IsBusy;
            IsBusy = true;

            OTPEntry result = null;

            var otpMemory = await prgService.ReadOTPMemory(output);

            if (otpMemory != null) {

                var lastInUse = otpMemory.GetLastLockedBlockIdx();
                if (lastInUse > -1) {

                    var lastEntry = otpMemory.GetBlock(lastInUse);
                    if (lastEntry.IsValid()) {

                        result = lastEntry;
                    }
                }
            }

            IsBusy = wasBusy;

            return result;
        }

        /// <summary>
        /// Online mode only. Sends one semicolon-separated line with serial, name, revision, index,
        /// firmware file name, local time and computer name, plus a newline; e.g. firmware
        /// C:\fw\DHP_main.hex contributes DHP_main.
        /// </summary>
        private async Task PostFlashLog(OTPEntry entry, string firmware) {

            if (config.Mode == PrgMode.Online) {
                // Create flash log
                var fileName = Path.GetFileNameWithoutExtension(firmware);
                var flashOtpLog = $"{entry.Serial};{entry.PCBName};{entry.PCBRev};{entry.Index};{fileName};{DateTime.Now:yyyy-MM-dd HH:mm:ss};{Environment.GetEnvironmentVariable("COMPUTERNAME")}{Environment.NewLine}";

                // An unreachable web API is logged like a refused post, so Exit still runs.
                string retVal;
                try {
                    retVal = await _pcbNameRepository.PostAsync(flashOtpLog);
                }
                catch (Exception x) {
                    retVal = x.Message;
                }

                // A numeric reply is the id of the stored log; anything else, including an
                // exception message from PostAsync, is logged as text.
                if (Int64.TryParse(retVal, out long flashOtpId))
                {
                    logger.InfoFormat($"WebApi added flash log successfully with id:{flashOtpId}.");
                }
                else
                {
                    logger.InfoFormat($"{retVal}");
                }
            }
        }

        /// <summary>
        /// Builds the same log line from separate values, for paths with no written block: the
        /// index is the last locked block and the serial may be -1.
        /// </summary>
        private async Task PostFlashLog(long serial, string pcb, string rev, int index, string firmware)
        {
            if (config.Mode == PrgMode.Online)
            {
                // Create flash log
                var fileName = Path.GetFileNameWithoutExtension(firmware);
                var flashOtpLog = $"{serial};{pcb};{rev};{index};{fileName};{DateTime.Now:yyyy-MM-dd HH:mm:ss};{Environment.GetEnvironmentVariable("COMPUTERNAME")}{Environment.NewLine}";

                // An unreachable web API is logged like a refused post, so Exit still runs.
                string retVal;
                try
                {
                    retVal = await _pcbNameRepository.PostAsync(flashOtpLog);
                }
                catch (Exception x)
                {
                    retVal = x.Message;
                }

                if (Int64.TryParse(retVal, out long flashOtpId))
                {
                    logger.InfoFormat($"WebApi added flash log successfully with id:{flashOtpId}.");
                }
                else
                {
                    logger.InfoFormat($"{retVal}");
                }
            }
        }
    }
}
