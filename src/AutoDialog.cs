using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WebEcs;

////////////////////////////////////////////////////////////////////////////////

namespace AutoDialog
{
	// waits for a file that the browser downloads
	public class AutoFileDownload
	{
		string sFolder, sPattern;
		int iSeconds;

		// wait up to seconds for the file, or its numbered duplicate, whose name starts with the pattern
		public AutoFileDownload(WebEcsBase main, string folder, string fileName, string pattern, int seconds)
		{
			sFolder = folder;
			sPattern = pattern;
			iSeconds = seconds;
		}

		// true once a file whose name starts with the pattern is in the folder
		public bool FileDownloaded()
		{
			for (int i = 0; i <= iSeconds; i++)
			{
				if (Directory.GetFiles(sFolder, sPattern + "*").Length > 0)
					return true;
				Thread.Sleep(1000);
			}
			return false;
		}
	}

	// background thread that closes the browser's security pop-up windows
	public class AutoIePopUp
	{
		string[] saProcesses;

		// close the pop-ups of the processes named, Internet Explorer's when none is
		public AutoIePopUp(WebEcsBase main, IeDriver driver, params string[] saProcessNames)
		{
			saProcesses = saProcessNames.Length == 0 ? new string[] { "iexplore" } : saProcessNames;
			new Thread(ClosePopUps) { IsBackground = true }.Start();
		}

		// every second, close each window of the processes whose title is a security pop-up
		void ClosePopUps()
		{
			while (true)
			{
				foreach (string sProcess in saProcesses)
					foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(sProcess)))
						if (("" + process.MainWindowTitle).StartsWith("Security"))
							process.CloseMainWindow();
				Thread.Sleep(1000);
			}
		}
	}

	// background thread that ends the agent when the abort file appears
	public class CheckForUserAbort
	{
		WebEcsBase webEcs;

		// watch for the abort file
		public CheckForUserAbort(WebEcsBase main, IeDriver driver)
		{
			webEcs = main;
			new Thread(WatchForAbort) { IsBackground = true }.Start();
		}

		// write the error and done files and end the process once the abort file is there
		void WatchForAbort()
		{
			while (!File.Exists(WebEcsBase.WEB_ECS_ABORT_FILE))
				Thread.Sleep(1000);
			webEcs.WriteErrorFile("Agent aborted by user", 3);
			webEcs.WriteDoneFile();
			Environment.Exit(1);
		}
	}
}
