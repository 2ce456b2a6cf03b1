/*
 * Drives the dfu-util executable from a dfu-util folder beside the program, one process per
 * operation. Each public method stores the caller's output callback, builds a dfu-util argument
 * string and hands it to DoDfu. Alt setting 0 is used here for flash, 1 for option bytes and 2 for
 * OTP. DoDfu runs the process with a 60-second limit and maps its exit to a FlashResult. Flash
 * adds a recovery path for read-protected chips, and ReadOTPMemory turns an upload of the OTP area
 * into an OTPMemory.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Reflection;
using Solvotec.Logging;

namespace FlashGordon.Services
{
    public class DfuService : IProgrammerService
    {
        /// <summary>
        /// Milliseconds DoDfu waits before killing dfu-util and reporting Timeout.
        /// </summary>
        private static int PROCESS_TIMEOUT = 60000;
        private static string DFU_UTIL_EXE = "dfu-util.exe";
        private static string DFU_UTIL_DIR = "dfu-util";

        readonly ILogger logger;

        /// <summary>
        /// Callback for dfu-util's output lines; the process handlers read this field, so each
        /// public method sets it before calling DoDfu.
        /// </summary>
        System.Action< string> outputString;

        public DfuService() {

            this.logger = this.GetLogger();
        }

        public async Task<FlashResult> Flash(string filePath, System.Action<string> outputString) {

            this.outputString = outputString;

            var args = string.Format("-a 0 -D \"{0}\"", filePath);
            var result = await this.DoDfu(args);

            if(result == FlashResult.ReadProtected) {
                // Read protected: unprotect, wait for the reset and flash again

                args = $"-a 0 -s 0x08000000:unprotect:force -D \"{filePath}\"";
                // Flash returns the result of the final plain download below, whatever this
                // unprotect step returned.
                result = await this.DoDfu(args);

                await this.Idle(30000);

                args = string.Format("-a 0 -D \"{0}\"", filePath);
                result = await this.DoDfu(args);
            }

            return result;
        }

        public async Task<Models.OTPMemory> ReadOTPMemory(System.Action<string> outputString) { 

            this.outputString = outputString;

            // A new file name for each read.
            var otpFile = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString() + ".dfu");
            // Uploads 528 bytes from the OTP start: 16 blocks × 32 bytes plus 16 lock bytes, the
            // layout OTPMemory expects.
            var args = $"-a 2 -s 0x1FFF7800:528 -U \"{otpFile}\"";
            var result = await this.DoDfu(args);

            Models.OTPMemory otp = null;
            // Any result other than Ok yields null, which FlashService treats as a chip without
            // OTP.
            if (result == FlashResult.Ok) {

                otp = new Models.OTPMemory(File.ReadAllBytes(otpFile));
            }

            // The file is deleted even after a failed read; a delete error is only logged.
            try {

                File.Delete(otpFile);
            }
            catch (System.Exception x) {
                logger.Error(x);
            }

            return otp;
        }

        public async Task<FlashResult> WriteOTP(string otpFile, string address, System.Action<string> outputString) {

            this.outputString = outputString;

            // -D downloads the file to the given address; FlashService passes a block or lock-byte
            // address in hex, e.g. 0x1FFF7860.
            var args = $"-a 2 -s {address} -D \"{otpFile}\"";
            return await this.DoDfu(args);
        }

        public async Task<FlashResult> WriteOB(string obFile, string address, System.Action<string> output) {

            this.outputString = output;

            // Alt setting 1 takes the option-byte image at the address supplied by IOBService.
            var args = $"-a 1 -s {address} -D \"{obFile}\"";
            return await this.DoDfu(args);
        }

        /// <summary>
        /// The executable is found through the entry assembly's folder, not the working directory.
        /// </summary>
        private async Task<FlashResult> DoDfu(string args) {

            var exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var exe = Path.Combine(exePath, DFU_UTIL_DIR, DFU_UTIL_EXE);

            var result = FlashResult.Unknown;

            // Runs on a pool thread because WaitForExit blocks; result is set inside the lambda,
            // where return only ends the lambda.
            await Task.Run(() => {
                using (var process = new Process()) {
                    
                    process.StartInfo.FileName = exe;
                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(exe);
                    process.StartInfo.Arguments = args;

                    // redirect the output
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardOutput = true;

                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.EnableRaisingEvents = false;
                    // At end of stream Data is null, so the callback also receives a null.
                    process.OutputDataReceived += (sender, eventArgs) => {

                        this.outputString(eventArgs.Data);
                    };

                    process.ErrorDataReceived += (sender, eventArgs) => {

                        this.outputString(eventArgs.Data);
                    };

                    process.Start();
                    // Output is read asynchronously from the start, so dfu-util does not stall on
                    // a full pipe while the code waits.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    if (!process.WaitForExit(PROCESS_TIMEOUT)) {
                        process.Kill();
                        result = FlashResult.Timeout;
                        return;
                    }

                    // Waits for the asynchronous output handlers to finish.
                    process.WaitForExit();

                    if (process.ExitCode != 0) {

                        // Exit code 74 is read as a read-protected chip, which Flash answers with
                        // the unprotect sequence; any other non-zero code is a plain Error.
                        if (process.ExitCode == 74) {
                            result = FlashResult.ReadProtected;
                            return;
                        }

                        result = FlashResult.Error;
                        return;
                    }
                }

                // Reached only when the process exited with code 0.
                result = FlashResult.Ok;
            });

            return result;
        }

        /// <summary>
        /// Blocks a pool thread for the given time instead of the caller's thread.
        /// </summary>
        private async Task Idle(int millis) {

            await Task.Run(() => {

                System.Threading.Thread.Sleep(millis);
            });
        }
    }
}
