/*
 * Loads WebScript.xml from the application's base directory and copies the text of each child
 * element of its root into the public string field with the same name, using reflection. The
 * fields then hold the site's hosts, URLs, page titles, control and frame names and messages, all
 * filled in by the constructor.
 */
using System;
using System.IO;
using System.Xml;

////////////////////////////////////////////////////////////////////////////////

namespace WebEcs
{
	public class WebScript
	{
		public const string WEB_SCRIPT_FILE = "WebScript.xml";

		public string sUploadDirectory, sDownloadDirectory;
		public string sCapitalHost, sCapitalDomain, sCapitalFileHost, sNavinetHost, sNavinetDomain;
		public string sWebSecurityUrl, sWebSecurityTitle, sUserIdEditBox, sPasswordEditBox, sLoginButton;
		public string sCapitalProvidersTitle, sLoginIdErrorMessage, sPasswordErrorMessage, sInvalidLoginMessage;
		public string sCapitalFileTransferUrl, sGetAFileFrameName, sGetAFileLinkName;
		public string sSearchFromEditBox, sSearchToEditBox, sFileTypeListDropBox, sAnsi835Selection, sSearchButton;
		public string sLogOutFrameName, sLogOutLinkName, sLogOutUrl;

		// read the pages, names and messages of the website from the script beside the exe
		public WebScript()
		{
			XmlDocument xmlScript = new XmlDocument();
			// The base directory is used instead of the current directory because the tests move
			// the current directory to a new temp folder for each run. A missing file makes Load
			// throw, so construction fails.
			xmlScript.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WEB_SCRIPT_FILE));
			foreach (XmlElement xmlField in xmlScript.DocumentElement.SelectNodes("*"))
				GetType().GetField(xmlField.Name).SetValue(this, xmlField.InnerText);
		}
	}
}
