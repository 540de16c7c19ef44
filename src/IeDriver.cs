using System;
using System.Collections;
using System.Threading;
using System.Xml;
using HtmlAgilityPack;

////////////////////////////////////////////////////////////////////////////////

namespace WebEcs
{
	public class IeDriver
	{
		public InternetExplorer ie = new InternetExplorer();
		public XmlTextWriter xmlCaptureWriter;

		// log the driver's own steps in the agent's capture log
		public void InitializeCaptureLog(XmlTextWriter xmlWriter)
		{
			xmlCaptureWriter = xmlWriter;
		}

		// write a step to the capture log
		void WriteCapture(string sStep)
		{
			xmlCaptureWriter.WriteElementString("DRIVER", sStep);
			xmlCaptureWriter.Flush();
		}

		// show or hide the browser window
		public void MakeVisible(bool bVisible)
		{
			ie.Visible = bVisible;
		}

		// wait while the browser loads a page
		void WaitForPage(bool bWait)
		{
			while (bWait && ie.Busy)
				Thread.Sleep(100);
		}

		// load the page at the URL
		public void NavigateToUrl(string sUrl, bool bWait)
		{
			WriteCapture("Navigate to " + sUrl);
			ie.Navigate(sUrl);
			WaitForPage(bWait);
		}

		// title of the page shown
		public string GetLocationName()
		{
			return ie.LocationName;
		}

		// document of the named frame, or of the page when the name is null
		HtmlDocument GetDocument(string sFrameName)
		{
			return sFrameName == null ? ie.Document : ie.Frames[sFrameName];
		}

		// text of the element as the browser shows it
		static string GetText(HtmlNode element)
		{
			return HtmlEntity.DeEntitize(element.InnerText).Trim();
		}

		// element of the document found by its name or ID
		HtmlNode GetElement(string sFrameName, string sName)
		{
			HtmlNode element = GetDocument(sFrameName).DocumentNode.SelectSingleNode("//*[@name='" + sName + "' or @id='" + sName + "']");
			if (element == null)
				throw new Exception("No element '" + sName + "' on page " + ie.LocationName);
			return element;
		}

		// type the value into the edit box
		public void SetEditBoxValue(string sName, string sValue)
		{
			SetEditBoxInFrame(null, sName, sValue);
		}

		// click the button
		public void ClickButton(string sName, bool bWait)
		{
			ClickButtonInFrame(null, sName, bWait);
		}

		// true when the page shows the text
		public bool CheckPageForMessage(string sMessage)
		{
			return GetText(ie.Document.DocumentNode).Contains(sMessage);
		}

		// click the link with this text in the frame
		public void ClickLinkInFrame(string sFrameName, string sLinkText, bool bWait)
		{
			WriteCapture("Click link '" + sLinkText + "' in frame " + sFrameName);
			foreach (HtmlNode link in GetDocument(sFrameName).DocumentNode.Descendants("a"))
				if (GetText(link).Equals(sLinkText))
				{
					ie.Click(link, sFrameName);
					WaitForPage(bWait);
					return;
				}
			throw new Exception("No link '" + sLinkText + "' in frame " + sFrameName);
		}

		// type the value into the edit box in the frame
		public void SetEditBoxInFrame(string sFrameName, string sName, string sValue)
		{
			GetElement(sFrameName, sName).SetAttributeValue("value", sValue);
		}

		// choose the option with this text in the drop box in the frame
		public void SetDropBoxInFrame(string sFrameName, string sName, string sOptionText, bool bWait)
		{
			WriteCapture("Select '" + sOptionText + "' in " + sName);
			foreach (HtmlNode option in GetElement(sFrameName, sName).Descendants("option"))
				if (GetText(option).Equals(sOptionText))
					option.SetAttributeValue("selected", "selected");
				else
					option.Attributes.Remove("selected");
			WaitForPage(bWait);
		}

		// click the button in the frame
		public void ClickButtonInFrame(string sFrameName, string sName, bool bWait)
		{
			WriteCapture("Click button '" + sName + "'");
			ie.Click(GetElement(sFrameName, sName), sFrameName);
			WaitForPage(bWait);
		}

		// add to the table each link of a table row in the frame that holds one of the dates and whose text holds one of the file types
		public void GetFileNamesAndLinksFromMultiTableInFrame(string sFrameName, ArrayList alDates, ArrayList alFileTypes, Hashtable htFileNameAndLinks)
		{
			foreach (HtmlNode row in GetDocument(sFrameName).DocumentNode.SelectNodes("//table//tr") ?? new HtmlNodeCollection(null))
			{
				string sRowText = GetText(row);
				bool bDateInRange = false;
				foreach (string sDate in alDates)
					bDateInRange |= sRowText.Contains(sDate);
				if (!bDateInRange)
					continue;
				foreach (HtmlNode link in row.Descendants("a"))
				{
					string sLinkText = GetText(link);
					foreach (string sFileType in alFileTypes)
						if (sLinkText.Contains(sFileType))
							htFileNameAndLinks[sLinkText] = link.GetAttributeValue("href", "");
				}
			}
		}
	}

	// the driver of the browser inside the agent's own window
	public class WebDriver : IeDriver
	{
	}
}
