// Stand-in for Internet Explorer, the host browser that this machine lacks: pages over HTTP with
// cookies, parsed by HtmlAgilityPack, named frames, links, forms and downloads. No script, no drawing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mime;
using HtmlAgilityPack;
using Microsoft.Win32;

namespace WebEcs
{
	public class InternetExplorer
	{
		public bool Visible;
		public bool Busy;
		public HtmlDocument Document = new HtmlDocument();
		public Dictionary<string, HtmlDocument> Frames = new Dictionary<string, HtmlDocument>();
		CookieContainer cookies = new CookieContainer();

		// keep inputs and option texts inside their elements
		static InternetExplorer()
		{
			HtmlNode.ElementsFlags.Remove("form");
			HtmlNode.ElementsFlags.Remove("option");
		}

		// title of the page shown
		public string LocationName
		{
			get
			{
				HtmlNode title = Document.DocumentNode.SelectSingleNode("//title");
				return title == null ? "" : HtmlEntity.DeEntitize(title.InnerText).Trim();
			}
		}

		// load the page at the URL into the window
		public void Navigate(string sUrl)
		{
			Load(sUrl, null, null);
		}

		// follow a link, or post the form of a button, into the page or the named frame
		public void Click(HtmlNode element, string sFrameName)
		{
			HtmlNode form = element.SelectSingleNode("ancestor::form");
			if (element.Name == "a")
				Load(element.GetAttributeValue("href", ""), null, sFrameName);
			else if (form != null)
			{
				List<string> fields = new List<string>();
				foreach (HtmlNode field in form.SelectNodes(".//input[@name and not(@type='submit')]|.//select[@name]"))
				{
					HtmlNode option = field.SelectSingleNode("option[@selected]") ?? field.SelectSingleNode("option");
					string sValue = field.Name == "select" ? (option == null ? "" : option.GetAttributeValue("value", option.InnerText)) : field.GetAttributeValue("value", "");
					fields.Add(Uri.EscapeDataString(field.GetAttributeValue("name", "")) + "=" + Uri.EscapeDataString(HtmlEntity.DeEntitize(sValue)));
				}
				Load(form.GetAttributeValue("action", ""), string.Join("&", fields), sFrameName);
			}
		}

		// fetch the URL (posting the data when there is some) and show it in the page or the frame
		void Load(string sUrl, string sPostData, string sFrameName)
		{
			Busy = true;
			HtmlDocument document = new HtmlDocument();
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUrl);
				request.CookieContainer = cookies;
				if (sPostData != null)
				{
					request.Method = "POST";
					request.ContentType = "application/x-www-form-urlencoded";
					using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
						writer.Write(sPostData);
				}
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				{
					string sDisposition = response.Headers["Content-Disposition"];
					if (sDisposition != null && sDisposition.StartsWith("attachment"))
					{
						SaveDownload(response, new ContentDisposition(sDisposition).FileName);
						return;
					}
					document.Load(response.GetResponseStream());
					sUrl = response.ResponseUri.AbsoluteUri;
				}
				foreach (HtmlNode node in document.DocumentNode.SelectNodes("//*[@href or @src or @action]") ?? new HtmlNodeCollection(null))
					foreach (string sAttribute in new string[] { "href", "src", "action" })
						if (node.Attributes.Contains(sAttribute))
							node.SetAttributeValue(sAttribute, new Uri(new Uri(sUrl), HtmlEntity.DeEntitize(node.GetAttributeValue(sAttribute, ""))).AbsoluteUri);
			}
			catch (Exception ex) when (ex is WebException || ex is UriFormatException || ex is NotSupportedException)
			{
				document.LoadHtml("<html><head><title>Internet Explorer cannot display the webpage</title></head><body>" + sUrl + "</body></html>");
			}
			finally
			{
				Busy = false;
			}
			if (sFrameName != null)
			{
				Frames[sFrameName] = document;
				return;
			}
			Document = document;
			Frames.Clear();
			foreach (HtmlNode frame in document.DocumentNode.SelectNodes("//frame[@name]|//iframe[@name]") ?? new HtmlNodeCollection(null))
				Load(frame.GetAttributeValue("src", ""), null, frame.GetAttributeValue("name", ""));
		}

		// save an attachment in the download folder, as the browser does when it does not ask
		void SaveDownload(HttpWebResponse response, string sFileName)
		{
			string sFolder = (string)Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer").GetValue("Download Directory");
			using (Stream file = File.Create(Path.Combine(sFolder, Path.GetFileName(sFileName))))
				response.GetResponseStream().CopyTo(file);
		}
	}
}
