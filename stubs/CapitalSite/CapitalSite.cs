// Stand-in for the payer's website, a server that can't be had here: an HttpListener on 127.0.0.1
// with the pages, names and messages of src/WebScript.xml, listing the files of FOLDER.
// Run: mono CapitalSite.exe PORT LOGINID PASSWORD FOLDER
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace CapitalSite
{
	/// <summary>
	/// Serves a small HTML site on one listener thread, answering requests one at a time. A POST to
	/// /login with the matching ID and password stores a new session token and sets it as the
	/// session cookie. Every path other than /login needs that cookie, and the login page comes
	/// back without it. A later login replaces the token, and /logout clears it. The search form
	/// lists folder files by their last-write date, and /file sends one as an attachment. An
	/// exception in Answer, such as a date that ParseExact cannot read, sets status 500.
	/// </summary>
	public class Site
	{
		string sLoginId, sPassword, sFolder, sSession;

		// serve the site until the process ends
		static void Main(string[] args)
		{
			Start(int.Parse(args[0]), args[1], args[2], args[3]);
			Thread.Sleep(Timeout.Infinite);
		}

		// serve the site on a background thread until the listener is closed
		public static HttpListener Start(int iPort, string sLoginId, string sPassword, string sFolder)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
			listener.Start();
			Site site = new Site { sLoginId = sLoginId, sPassword = sPassword, sFolder = sFolder };
			new Thread(() => site.Serve(listener)) { IsBackground = true }.Start();
			return listener;
		}

		// answer each request in turn
		void Serve(HttpListener listener)
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					Answer(context.Request, context.Response);
				}
				catch (Exception)
				{
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		// the page for the request's path
		void Answer(HttpListenerRequest request, HttpListenerResponse response)
		{
			NameValueCollection form = request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd()) : request.QueryString;
			Cookie cookie = request.Cookies["session"];
			string sPath = request.Url.AbsolutePath, sFile = Path.Combine(sFolder, Path.GetFileName(form["name"] ?? ""));
			if (sPath == "/login" && request.HttpMethod == "POST")
			{
				if (form["userid"] == "")
					Write(response, LoginPage("Please enter your Login ID."));
				else if (form["password"] == "")
					Write(response, LoginPage("Please enter your Password."));
				else if (form["userid"] != sLoginId || form["password"] != sPassword)
					Write(response, LoginPage("The Login ID and Password do not match."));
				else
				{
					sSession = Guid.NewGuid().ToString("N");
					response.AppendHeader("Set-Cookie", "session=" + sSession + "; path=/");
					Write(response, Page("Providers", ""));
				}
			}
			else if (sPath == "/login" || sSession == null || cookie == null || cookie.Value != sSession)
				Write(response, LoginPage(""));
			else if (sPath == "/transfer")
				Write(response, Page("File Transfer", "<frameset rows='50%,50%'><frame name='getafile' src='/menu'><frame name='logout' src='/logoutlink'></frameset>"));
			else if (sPath == "/menu")
				Write(response, Page("Get a File", "<a href='/search'>Get a File</a>"));
			else if (sPath == "/logoutlink")
				Write(response, Page("Log Out", "<a href='/logout'>Log Out</a>"));
			else if (sPath == "/search")
				Write(response, Page("Get a File", "<form method='post' action='/search'><input name='fromdate'><input name='todate'><select name='filetype'><option value='999'>ANSI 999 Acknowledgement</option><option value='835'>ANSI 835 Remittance</option></select><input type='submit' name='search' value='Search'></form>" + (request.HttpMethod == "POST" ? FileTable(form["fromdate"], form["todate"]) : "")));
			else if (sPath == "/file" && File.Exists(sFile))
			{
				response.AppendHeader("Content-Disposition", "attachment; filename=" + Path.GetFileName(sFile));
				byte[] baFile = File.ReadAllBytes(sFile);
				response.OutputStream.Write(baFile, 0, baFile.Length);
			}
			else if (sPath == "/logout")
			{
				sSession = null;
				Write(response, Page("Logged Out", ""));
			}
			else
				response.StatusCode = 404;
		}

		// table with a row for each file of the folder last written from sFrom through sThru (MM/dd/yyyy)
		string FileTable(string sFrom, string sThru)
		{
			DateTime dtFrom = DateTime.ParseExact(sFrom, "MM/dd/yyyy", CultureInfo.InvariantCulture);
			DateTime dtThru = DateTime.ParseExact(sThru, "MM/dd/yyyy", CultureInfo.InvariantCulture);
			StringBuilder sbTable = new StringBuilder("<table><tr><th>Date</th><th>File</th></tr>");
			foreach (string sFile in Directory.GetFiles(sFolder))
			{
				DateTime dtFile = File.GetLastWriteTime(sFile).Date;
				string sName = Path.GetFileName(sFile);
				if (dtFile >= dtFrom && dtFile <= dtThru)
					sbTable.Append("<tr><td>" + dtFile.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "</td><td><a href='/file?name=" + Uri.EscapeDataString(sName) + "'>" + WebUtility.HtmlEncode(sName) + "</a></td></tr>");
			}
			return sbTable + "</table>";
		}

		// login page with a message
		static string LoginPage(string sMessage)
		{
			return Page("Provider Login", "<p>" + sMessage + "</p><form method='post' action='/login'><input name='userid'><input type='password' name='password'><input type='submit' name='login' value='Log In'></form>");
		}

		// page with a title and a body
		static string Page(string sTitle, string sBody)
		{
			return "<html><head><title>" + sTitle + "</title></head><body>" + sBody + "</body></html>";
		}

		// send the page
		static void Write(HttpListenerResponse response, string sPage)
		{
			byte[] baPage = Encoding.UTF8.GetBytes(sPage);
			response.ContentType = "text/html; charset=utf-8";
			response.OutputStream.Write(baPage, 0, baPage.Length);
		}
	}
}
