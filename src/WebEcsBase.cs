using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Win32;

////////////////////////////////////////////////////////////////////////////////

namespace WebEcs
{
	public class WebEcsBase
	{
		// files of a run, all in the working directory
		public const string WEB_ECS_STARTUP_SCRIPT = "WebEcsStartup.xml";
		public const string WEB_ECS_ACTIVITY_FILE = "WebEcsActivity.txt";
		public const string WEB_ECS_CAPTURE_FILE = "WebEcsCapture.xml";
		public const string WEB_ECS_ERROR_FILE = "WebEcsError.txt";
		public const string WEB_ECS_DONE_FILE = "WebEcsDone.txt";
		public const string WEB_ECS_ABORT_FILE = "WebEcsAbort.txt";

		// tags of the agent startup script
		public const string LOGIN_NAME_XML_TAG = "LOGINID";
		public const string PASSWORD_XML_TAG = "PASSWORD";
		public const string NEW_PASSWORD_XML_TAG = "NEWPASSWORD";
		public const string RUN_MODE_XML_TAG = "RUNMODE";
		public const string TRANSMIT_MODE_XML_TAG = "TRANSMITMODE";
		public const string FILE_DOWNLOAD_TYPE_TAG = "FILETYPE";
		public const string DOWNLOAD_FROM_XML_TAG = "POSTDATE";
		public const string DOWNLOAD_THRU_XML_TAG = "TODATE";
		public const string IE_VERSION_XML_TAG = "IEVERSION";

		// browser settings in the registry, and the titles of its own pages
		public const string IE_REGISTRY_KEY = @"Software\Microsoft\Internet Explorer";
		public const string ZONE_MAP_REGISTRY_KEY = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains";
		public const string IE_CANNOT_DISPLAY_TITLE = "Internet Explorer cannot display the webpage";
		public static readonly string[] DATE_FORMATS = { "MM/dd/yyyy" };

		public int IeVersion = 0;
		public XmlTextWriter XmlCaptureWriter;
		public bool bUseWebBrowser = false;
		public bool bUseViewMode = false;

		// a run starts without the last run's error and done files
		public WebEcsBase()
		{
			File.Delete(WEB_ECS_ERROR_FILE);
			File.Delete(WEB_ECS_DONE_FILE);
		}

		// append a line to the activity file
		public void WriteActivityFile(string sMessage)
		{
			File.AppendAllText(WEB_ECS_ACTIVITY_FILE, DateTime.Now.ToString("G") + "  " + sMessage + Environment.NewLine);
		}

		// write an entry to the capture log: type 1 opens the log, 0 adds, 2 closes it
		public void WriteCaptureFile(string sMessage, int iType)
		{
			if (iType == 1)
			{
				XmlCaptureWriter = new XmlTextWriter(WEB_ECS_CAPTURE_FILE, null);
				XmlCaptureWriter.Formatting = Formatting.Indented;
				XmlCaptureWriter.WriteStartDocument();
				XmlCaptureWriter.WriteStartElement("CAPTURE");
			}
			XmlCaptureWriter.WriteStartElement("ENTRY");
			XmlCaptureWriter.WriteAttributeString("TIME", DateTime.Now.ToString("G"));
			XmlCaptureWriter.WriteString(sMessage);
			XmlCaptureWriter.WriteEndElement();
			if (iType == 2)
			{
				XmlCaptureWriter.WriteEndDocument();
				XmlCaptureWriter.Close();
			}
			else
				XmlCaptureWriter.Flush();
		}

		// write an error and its number to the error file
		public void WriteErrorFile(string sMessage, int iErrorNumber)
		{
			File.AppendAllText(WEB_ECS_ERROR_FILE, iErrorNumber + " " + sMessage + Environment.NewLine);
		}

		// log an exception to the activity, capture and error files
		public void WriteExceptionError(string sMessage, Exception ex)
		{
			sMessage = sMessage + ": " + ex.Message;
			WriteActivityFile(sMessage);
			WriteCaptureFile(sMessage, 0);
			WriteErrorFile(sMessage, 1);
		}

		// tell the launcher that the agent is done
		public void WriteDoneFile()
		{
			File.WriteAllText(WEB_ECS_DONE_FILE, DateTime.Now.ToString("G"));
		}

		// true where the browser's registry keys that the agent writes can be opened
		public bool InitializeOsSpecifics()
		{
			try
			{
				Registry.CurrentUser.CreateSubKey(IE_REGISTRY_KEY).Close();
				Registry.CurrentUser.CreateSubKey(ZONE_MAP_REGISTRY_KEY).Close();
				return true;
			}
			catch (Exception ex)
			{
				WriteExceptionError("Cannot open the browser settings in the registry", ex);
				return false;
			}
		}

		// have the browser save downloads in this folder
		public void SetDownloadDirectoryInRegistry(string sDirectory)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(IE_REGISTRY_KEY))
				key.SetValue("Download Directory", Path.GetFullPath(sDirectory));
		}

		// put the host of the domain in the browser's trusted sites zone
		public void SetWebsiteAsTrustedSiteInRegistry(string sHost, string sDomain)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ZONE_MAP_REGISTRY_KEY + @"\" + sDomain + @"\" + sHost))
				key.SetValue("*", 2);
		}

		// turn off the browser's pop-up blocker
		public void DisableIePopupBlocker()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(IE_REGISTRY_KEY + @"\New Windows"))
				key.SetValue("PopupMgr", "no");
		}

		// true when the agent drives the web browser in its own window
		public bool CheckIfUsingWebBrowser() { return bUseWebBrowser; }

		// true when the browser is shown while the agent works
		public bool CheckIfUsingViewMode() { return bUseViewMode; }

		// on IE 7 and later, go on to the site past the certificate error page
		public void CheckForIe7SecurityCertificateError(IeDriver driver)
		{
			if (IeVersion >= 7 && driver.GetLocationName().Equals("Certificate Error: Navigation Blocked"))
			{
				WriteCaptureFile("Certificate error page, going on to the website", 0);
				driver.ClickButton("overridelink", true);
			}
		}

		// true, logged and written to the error file, when the browser could not display the page
		public bool CheckForUrlNotRetrievedError(IeDriver driver, string sUrl)
		{
			if (!driver.GetLocationName().Equals(IE_CANNOT_DISPLAY_TITLE))
				return false;
			string sMessage = "URL '" + sUrl + "' could not be retrieved";
			WriteActivityFile(sMessage);
			WriteCaptureFile(sMessage, 0);
			WriteErrorFile(sMessage, 2);
			return true;
		}

		// delete every file in the folder
		public static void EmptyFolderOfAllFiles(string sDirectory)
		{
			foreach (string sFile in Directory.GetFiles(sDirectory))
				File.Delete(sFile);
		}

		// add every day from sFrom through sThru (MMddyyyy) to the list, in the date format numbered iFormat
		public static void GenerateDownloadDateRange(string sFrom, string sThru, ArrayList alDates, int iFormat)
		{
			DateTime dtThru = DateTime.ParseExact(sThru, "MMddyyyy", CultureInfo.InvariantCulture);
			for (DateTime dt = DateTime.ParseExact(sFrom, "MMddyyyy", CultureInfo.InvariantCulture); dt <= dtThru; dt = dt.AddDays(1))
				alDates.Add(dt.ToString(DATE_FORMATS[iFormat], CultureInfo.InvariantCulture));
		}
	}
}
