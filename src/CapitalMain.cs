using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

using WebEcs;
using AutoDialog;

////////////////////////////////////////////////////////////////////////////////

namespace WebEcs
{
	public class CapitalMain : WebEcsBase
	{
		public IeDriver ieDriver;
		public WebDriver webDriver;
		public WebViewer webViewer;
		public Navinet autoNavinet;
		public WebScript webScript;

		public int iFilesUploaded;
		public int iFilesDownloaded;
		
		// run Capital web agent
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			new CapitalMain();
		}

		//////////////////////////////////////////////////////////
		
		// data read from agent startup script
		public string sUserId = "";
		public string sPassword = "";
		public string sNewPassword = "";
		/// <summary>
		/// Run and transmit modes stay "0" unless the startup script sets them.
		/// </summary>
		public string sRunMode = "0";				// 0 = these options were not included on the command line
		public string sTransmitMode = "0";
		public string sDownloadFrom = "";
		public string sDownloadThru = "";

		public ArrayList alFileTypes = new ArrayList();
		public bool bUseNavinet = true;

		public Hashtable htViewerFileList = new Hashtable();
		public string sViewerFileLink = "";
		public string sViewerFileName = "";
		
		////////////////////////////////////////////////////////
		// constructor for this remittance agent object
		public CapitalMain()
		{
			WriteActivityFile("Capital Blue Cross PA Web ECS Started");
			WriteCaptureFile("Capital Blue Cross PA Web ECS Started", 1);

			WriteCaptureFile("Getting agent startup information from Norrimex", 0);

			if (File.Exists(WEB_ECS_STARTUP_SCRIPT))
			{
				try
				{
					GetStartupInformation();
				}
				// The startup script holds the login ID and password, so it is deleted as soon as
				// it has been read, even when reading fails. A second run then finds no script and
				// stops before any site is contacted.
				finally
				{
					File.Delete(WEB_ECS_STARTUP_SCRIPT);
				}
			}
			else
			{
				WriteCaptureFile("Agent startup script not found", 0);
				// Returning here skips QuitWebAgent, so no done file is written for this run.
				return;
			}
			
		// Defaults apply only when the startup script named no file types. Transmit mode "4" means
		// remittance download (835 files). Any other mode gets acknowledgement types, but those
		// are never downloaded because AutomateWebsite only downloads in mode "4".
		if (alFileTypes.Count == 0)
		{
			if (sTransmitMode.Equals("4"))			
			{
				alFileTypes.Add("835");
				alFileTypes.Add(".t");
			}
			else
			{
				alFileTypes.Add("999");
				alFileTypes.Add(".arr");
				alFileTypes.Add("Acceptance");
			}
		}
			
			// read script file containing the URLs of all the pages in the transaction
			WriteCaptureFile("Initializing Web Script", 0);
			webScript = new WebScript();
			
			// create directories if they do not exist, windows will generate an error if trying to download 
			if (!Directory.Exists(webScript.sUploadDirectory))
				Directory.CreateDirectory(webScript.sUploadDirectory);
				
			if (!Directory.Exists(webScript.sDownloadDirectory))
				Directory.CreateDirectory(webScript.sDownloadDirectory);

			// allow agent to work in various environments and operating systems		
			if (InitializeOsSpecifics())
			{
				// set IE properties so the download file folder will be scanned for duplicate names
				SetDownloadDirectoryInRegistry(webScript.sDownloadDirectory);
			
				// add website to "trusted sites" list in IE so certain properties can be changed
				SetWebsiteAsTrustedSiteInRegistry(webScript.sCapitalHost, webScript.sCapitalDomain);
				SetWebsiteAsTrustedSiteInRegistry(webScript.sCapitalFileHost, webScript.sCapitalDomain);
				SetWebsiteAsTrustedSiteInRegistry(webScript.sNavinetHost, webScript.sNavinetDomain);
				
				// set so AutoIePopUp can detect file download dialogs
				DisableIePopupBlocker();
			
				// use NaviNet driver to navigate to Capital web site
				if (bUseNavinet)
				{
					WriteCaptureFile("Initializing Web Driver", 0);
					webDriver = new WebDriver();
					webDriver.InitializeCaptureLog(XmlCaptureWriter);

					autoNavinet = new Navinet(this);
					// Application.Run blocks until the form closes, so QuitWebAgent runs only
					// after the form is done.
					Application.Run(autoNavinet);
				}

				// use WebBrowser driver to navigate to Capital web site
				else if (CheckIfUsingWebBrowser())
				{
					AutoIePopUp popupThread = new AutoIePopUp(this, null, "CapitalBcPa.exe", "CapitalBcPc.svchost.exe");
					CheckForUserAbort abortThread = new CheckForUserAbort(this, null);
					
					WriteCaptureFile("Initializing Web Driver", 0);
					webDriver = new WebDriver();
					webDriver.InitializeCaptureLog(XmlCaptureWriter);

					webViewer = new WebViewer(this);
					Application.Run(webViewer);
				}
			
				// use Internet Explorer to navigate to Capital web site
				else
				{			
					// ieDriver is still null at this point because it is created below. The helper
					// threads get null.
					AutoIePopUp popupThread = new AutoIePopUp(this,ieDriver);
					CheckForUserAbort abortThread = new CheckForUserAbort(this,ieDriver);

					WriteCaptureFile("Initializing IE driver", 0);
					ieDriver = new IeDriver();
					ieDriver.InitializeCaptureLog(XmlCaptureWriter);
					// The browser window is visible only in view mode.
					ieDriver.MakeVisible(CheckIfUsingViewMode());

					AutomateWebsite();
				}
			}

			QuitWebAgent();
		}

		//////////////////////////////////////////////////////////
		// get information from norrimex startup script
		public void GetStartupInformation()
		{
			XmlTextReader xmlReader = new XmlTextReader(WEB_ECS_STARTUP_SCRIPT);
			// Without a resolver, no external DTDs or entities named in the script are fetched.
			xmlReader.XmlResolver = null;
			try
			{
				// This first Read moves past the XML declaration or root node before the loop starts.
				xmlReader.Read();

				while (xmlReader.Read())
				{
					if (xmlReader.IsStartElement())
					{
						if (xmlReader.Name == LOGIN_NAME_XML_TAG)
						{
							// Read moves onto the element's text, and ReadString returns that text. A
							// tag with no text yields an empty string.
							xmlReader.Read();
							sUserId = xmlReader.ReadString();
						}
						if (xmlReader.Name == PASSWORD_XML_TAG)
						{
							xmlReader.Read();
							sPassword = xmlReader.ReadString();
						}
						if (xmlReader.Name == NEW_PASSWORD_XML_TAG)
						{
							xmlReader.Read();
							sNewPassword = xmlReader.ReadString();
						}
						if (xmlReader.Name == RUN_MODE_XML_TAG)
						{
							xmlReader.Read();
							sRunMode = xmlReader.ReadString();
						}
						if (xmlReader.Name == TRANSMIT_MODE_XML_TAG)
						{
							xmlReader.Read();
							sTransmitMode = xmlReader.ReadString();
						}
						if (xmlReader.Name == FILE_DOWNLOAD_TYPE_TAG)
						{
							xmlReader.Read();
							// Each file type tag adds an entry. Repeating a tag adds a duplicate.
							alFileTypes.Add(xmlReader.ReadString());
						}
						if (xmlReader.Name == DOWNLOAD_FROM_XML_TAG)
						{
							xmlReader.Read();
							sDownloadFrom = xmlReader.ReadString();
						}
						if (xmlReader.Name == DOWNLOAD_THRU_XML_TAG)
						{
							xmlReader.Read();
							sDownloadThru = xmlReader.ReadString();
						}
						if (xmlReader.Name == IE_VERSION_XML_TAG)
						{
							xmlReader.Read();
							// ReadContentAsInt throws on text that is not a number. The exception is
							// not caught here, so it stops the constructor.
							IeVersion = xmlReader.ReadContentAsInt();
						}
					}
				}
			}
			finally
			{
				xmlReader.Close();
			}
		}

		//////////////////////////////////////////////////////////
		// start to automate the web site
		public void AutomateWebsite()
		{
			// access the home page
			if (NavigateToWebsite())
				if (LoginToWebsite())
					if (NavigateToTransferPage())
					{
						// In any other transmit mode the agent logs in, opens the transfer page
						// and logs out without transferring anything.
						if (sTransmitMode.Equals("4"))
						{
							DownloadRemittanceFiles();
						}

						// Logout runs even when the download step returns false.
						LogOutFromWebsite();
					}
		}

		//////////////////////////////////////////////////////////
		// start up inet explorer and go to website
		public bool NavigateToWebsite()
		{
			try
			{
				WriteActivityFile("Navigating to URL " + webScript.sWebSecurityUrl);
				WriteCaptureFile("Navigating to URL " + webScript.sWebSecurityUrl, 0);
				ieDriver.NavigateToUrl(webScript.sWebSecurityUrl, true);

				Thread.Sleep(1000);
				CheckForIe7SecurityCertificateError(ieDriver);

				if (CheckForUrlNotRetrievedError(ieDriver, webScript.sWebSecurityUrl))
					return false;

				Thread.Sleep(1000);
				return true;
			}
			catch (Exception ex)
			{
				WriteExceptionError("Cannot access '" + webScript.sWebSecurityUrl + "' ", ex);
				return false;
			}
		}

		//////////////////////////////////////////////////////////
		// log into Capital web site
		public bool LoginToWebsite()
		{
			try
			{
				String sCurrentPageTitle = ieDriver.GetLocationName();					// save title of current page ("Norrimex Login")
      			// This check only affects the log. Login is attempted whichever page is loaded.
      			if (sCurrentPageTitle.Equals(webScript.sWebSecurityTitle))
					WriteCaptureFile("Loaded Login page, now log in", 0);
      			
      			// enter login name in text box
				WriteActivityFile("Logging in to Capital Blue Cross PA website");
				WriteCaptureFile("Setting login ID edit box '" + webScript.sUserIdEditBox + "' with login ID '" + sUserId + "'", 0);
				ieDriver.SetEditBoxValue(webScript.sUserIdEditBox, sUserId);

      			// enter password name in text box
				WriteCaptureFile("Setting password edit box '" + webScript.sPasswordEditBox + "'", 0);
				ieDriver.SetEditBoxValue(webScript.sPasswordEditBox, sPassword);

				// simulate mouse click to log in to website
				WriteCaptureFile("Clicking button '" + webScript.sLoginButton + "' to log in to website", 0);
				ieDriver.ClickButton(webScript.sLoginButton, true);
				Thread.Sleep(2000); 
				
				// check if logged in
      			String sNewPageTitle = ieDriver.GetLocationName();						// save title of new page ("Welcome to NaviNet 2.0")
      			WriteCaptureFile(sNewPageTitle, 0);
      			
      			// check if login failed
      			if (sNewPageTitle.Equals(webScript.sWebSecurityTitle)) 
      			{
      				// got message saying Login ID was invalid or missing
      				if (ieDriver.CheckPageForMessage(webScript.sLoginIdErrorMessage))
      				{
						WriteActivityFile("Login failed, Login ID is invalid or missing");
						WriteCaptureFile("Login failed, Login ID is invalid or missing", 0);	
						WriteErrorFile("Login failed, Login ID is invalid or missing", 5);		// error #5 - login not attempted
					}
					
      				// got message saying Password was invalid or missing
      				if (ieDriver.CheckPageForMessage(webScript.sPasswordErrorMessage))
      				{
						WriteActivityFile("Login failed, Password is invalid or missing");		
						WriteCaptureFile("Login failed, Password is invalid or missing", 0);	
						WriteErrorFile("Login failed, Password is invalid or missing", 5);		// error #5 - login not attempted
					}
      				// got message saying Login ID and/or Password was invalid
      				if (ieDriver.CheckPageForMessage(webScript.sInvalidLoginMessage))
      				{
						WriteActivityFile("Login failed, Login ID and/or Password is invalid");		
						WriteCaptureFile("Login failed, Login ID and/or Password is invalid", 0);	
						WriteErrorFile("Login failed, Login ID and/or Password is invalid", 5);		// error #5 - login not attempted
					}
      				
					return false;
      			}
      			
      			// check if login was successful (Providers page was loaded)
      			else if (sNewPageTitle.Equals(webScript.sCapitalProvidersTitle))
				{
					WriteActivityFile("Login was successful, loaded Providers page " + sNewPageTitle);		
					WriteCaptureFile("Login was successful, loaded Providers page " + sNewPageTitle, 0);
           			return true;
    			}
      			else
      			{
      				// Any page other than the login page counts as success.
      				WriteCaptureFile("Login was successful (but success title not seen)", 0);
           			return true;
    			}
			}
		  	catch(Exception ex)	
			{
				WriteExceptionError("Cannot login to website", ex);		
				return false;		
			}
		}
		
		//////////////////////////////////////////////////////////
		// go to the file transfer page
		public bool NavigateToTransferPage()
		{
			String sCurrentTitle;
			
			try
			{
   	      		sCurrentTitle = ieDriver.GetLocationName();						// save title of current page ("Secure Messaging Service")

			WriteActivityFile("Navigating to URL " + webScript.sCapitalFileTransferUrl);
			WriteCaptureFile("Navigating to URL " + webScript.sCapitalFileTransferUrl, 0);
			ieDriver.NavigateToUrl(webScript.sCapitalFileTransferUrl, true);

				Thread.Sleep(1000);

				if (CheckForUrlNotRetrievedError(ieDriver, webScript.sCapitalFileTransferUrl))
					return false;

				Thread.Sleep(1000);
				return true;
			}
			catch (Exception ex)
			{
				WriteExceptionError("Cannot access '" + webScript.sCapitalFileTransferUrl + "' ", ex);
				return false;
			}
		}

		//////////////////////////////////////////////////////////
		// download ECS remittance files
		public bool DownloadRemittanceFiles()
		{
			try
			{
				// click on link to get remittance files
				ieDriver.ClickLinkInFrame(webScript.sGetAFileFrameName, webScript.sGetAFileLinkName, true);

				// delete all files in download directory, we want to download all files from POSTDATE to TODATE
				EmptyFolderOfAllFiles(webScript.sDownloadDirectory);
			
				// convert dates to month/day/year format that Capital uses
				String sFrom = sDownloadFrom.Substring(0,2) + "/" + sDownloadFrom.Substring(2,2) + "/" + sDownloadFrom.Substring(4,4);
				// Dates arrive as eight digits, month first, then day, then four-digit year:
				// "03152024" becomes "03/15/2024". A value shorter than eight characters makes
				// Substring throw, which is caught below and ends the download step with false.
				String sThru = sDownloadThru.Substring(0,2) + "/" + sDownloadThru.Substring(2,2) + "/" + sDownloadThru.Substring(4,4);
				
				// fill in search boxes for remittance files from POSTDATE to TODATE
				ieDriver.SetEditBoxInFrame(webScript.sGetAFileFrameName, webScript.sSearchFromEditBox, sFrom);
				ieDriver.SetEditBoxInFrame(webScript.sGetAFileFrameName, webScript.sSearchToEditBox, sThru);
				
				// select 835 file type we want to download
				ieDriver.SetDropBoxInFrame(webScript.sGetAFileFrameName, webScript.sFileTypeListDropBox, webScript.sAnsi835Selection, true);
				
				// click on button to search for remittance files to download
				ieDriver.ClickButtonInFrame(webScript.sGetAFileFrameName, webScript.sSearchButton, true);

				// get all the dates between POSTDATE and TODATE (the returned file links depend on this)
				ArrayList arrayListOfDates = new ArrayList();
				// The dates are built from the raw eight-digit strings, not the slash-formatted
				// ones, because they are what the link table is matched against.
				GenerateDownloadDateRange(sDownloadFrom, sDownloadThru, arrayListOfDates, 0);
				
				// get the list of returned download links
				Hashtable htFileNameAndLinks = new Hashtable();
				// Only rows whose dates and file types match are kept. The table is keyed by file
				// name, so a name listed twice is kept once.
				ieDriver.GetFileNamesAndLinksFromMultiTableInFrame(webScript.sGetAFileFrameName, arrayListOfDates, alFileTypes, htFileNameAndLinks);
				Thread.Sleep(1000);
				
				WriteCaptureFile("Begin looping through remittance file links for downloading", 0);
				foreach (DictionaryEntry fileItem in htFileNameAndLinks)
				{
					// get the file name to check if it exists in the directory
					string sFileName = fileItem.Key.ToString();
	
					// get the link to fetch the file
					string sFileLink = fileItem.Value.ToString();
					
					// set up regular expression so file will be saved on download with correct file name or as a duplicate with windows appended number
					string sRegExp = sFileName.Split('.')[0];
					
					WriteActivityFile("Attempting to download remittance file '" + sFileName + "'");
					WriteCaptureFile("Attempting to download remittance file '" + sFileName + "'", 0);
					// note: page does update but yellow status bar stays on
					ieDriver.NavigateToUrl(sFileLink, false);
							
					// wait for Windows file download dialag box
						Thread.Sleep(5000); 
						
					AutoFileDownload threadAutoDownload =
						new AutoFileDownload(this, webScript.sDownloadDirectory, sFileName, sRegExp, 60);

					// A file that fails to download is not counted or logged as an error here, and
					// the loop carries on.
					if (threadAutoDownload.FileDownloaded())
					{
						WriteActivityFile("ECS report file '" + sFileName + "' downloaded");	
						iFilesDownloaded++;
						WriteCaptureFile("" + iFilesDownloaded + " Files have now been downloaded", 0);
						Thread.Sleep(2000); 
					} 
				}
			}
			
		  	catch(Exception ex)	
			{
				WriteExceptionError("Cannot complete file download", ex);
				return false;
			}
			return true;
		}

		//////////////////////////////////////////////////////////
		// log out from the web site
		public bool LogOutFromWebsite()
		{
			try
			{
				WriteActivityFile("Logging out from Capital Blue Cross PA website");
        		WriteCaptureFile("clicking on link " + webScript.sLogOutLinkName + " to log out from website", 0);
        		ieDriver.ClickLinkInFrame(webScript.sLogOutFrameName, webScript.sLogOutLinkName, false);
        		Thread.Sleep(1000); 
				return true;
			}
		  	catch(Exception ex)	
			{
				WriteExceptionError("Accessing " + webScript.sLogOutUrl + " to log out from website", ex);		
				return false;		
			}
		}
		
		//////////////////////////////////////////////////////////
		// agent is done, let the capture log know, close the log file
		// let the viewer know agent is done
		public void QuitWebAgent()
		{
			// Success is judged only by whether an error file exists, so a run with zero downloads
			// and no error file still reports success.
			if (File.Exists(WEB_ECS_ERROR_FILE))
				WriteCaptureFile("Capital BC PA Web Agent Did NOT Finish Successfully", 2);
			else
				WriteCaptureFile("Capital BC PA Web Agent Finished Successfully", 2);
				
			// write out last line to log and end web ecs verbal line

			WriteDoneFile();
		}
	}
}
