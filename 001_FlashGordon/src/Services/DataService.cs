/*
 * Appends one semicolon-separated record per programmed board to a daily CSV file in a Data folder
 * beside the executable. The folder, and the file with its header line, are created when missing.
 * The work runs on a started task, so the caller can await it without blocking the UI thread.
 */
using FlashGordon.Models;
using Solvotec.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace FlashGordon.Services
{
	public class DataService : IDataService
	{
		private const string DATA_FOLDER = "Data";
		private const string DATA_HEADER = "S/N;PCB;Rev;OTPBlock;Firmware;Time";
		private readonly ILogger logger;

		public DataService()
		{
			logger = this.GetLogger();
		}

		public async Task Save(OTPEntry entry, string firmware)
		{
			await Task.Factory.StartNew(() =>
			 {
				 var firmwareName = Path.GetFileNameWithoutExtension(firmware);
				 var workDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				 // The file name starts with the current date in yyyyMMdd form, so every record
				 // from one day lands in the same file.
				 var fileName = $"{DateTime.Now:yyyyMMdd}_FlashGordon.csv";
				 var fullPath = Path.Combine(workDir, DATA_FOLDER, fileName);
				 var dir = Path.GetDirectoryName(fullPath);

				 if (!Directory.Exists(dir))
				 {
					 logger.InfoFormat("Creating {0}", dir);
					 Directory.CreateDirectory(dir);
				 }

				 if (!File.Exists(fullPath))
				 {
					 logger.InfoFormat("Creating {0}", fullPath);
					 File.WriteAllText(fullPath, $"{DATA_HEADER}{Environment.NewLine}");
				 }

				 logger.InfoFormat("Appending to {0}", fullPath);
				 // Firmware is recorded by file name without extension, so a path ending in
				 // app.dfu gives "app". The line ends with the machine name taken from
				 // COMPUTERNAME.
				 var line = $"{entry.Serial};{entry.PCBName};{entry.PCBRev};{entry.Index};{firmwareName};{DateTime.Now:yyyy-MM-dd HH:mm:ss};{Environment.GetEnvironmentVariable("COMPUTERNAME")}{Environment.NewLine}";
				 File.AppendAllText(fullPath, line);
				 logger.Debug(line);
			 });
		}
	}
}
