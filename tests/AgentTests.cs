using System;
using System.Collections;
using System.IO;
using System.Net;
using HtmlAgilityPack;
using Microsoft.Win32;
using WebEcs;
using Xunit;
using static WebEcs.WebEcsBase;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AgentTests : IDisposable
{
	HttpListener site;

	// each test runs the agent in a new working folder
	public AgentTests()
	{
		// The GUID gives each test its own folder, so the relative file names used below resolve
		// inside it and no files carry over between tests.
		Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
	}

	public void Dispose()
	{
		// site is set only by StartSite. Closing the listener makes GetContext throw in the stub,
		// which ends its serving thread.
		if (site != null)
			site.Close();
	}

	// start the website stand-in on the port that WebScript.xml names
	void StartSite()
	{
		// The stub lists and serves the files of Site under the test's folder.
		// DownloadsTheRemittanceFilesOfTheDateRange puts its dated files there.
		site = CapitalSite.Site.Start(8835, "provider1", "secret", Directory.CreateDirectory("Site").FullName);
	}

	// write the startup script and run the agent
	static CapitalMain Run(string sTags)
	{
		// The CapitalMain constructor runs the whole agent, so the results can be asserted as soon
		// as it returns.
		File.WriteAllText(WEB_ECS_STARTUP_SCRIPT, "<?xml version=\"1.0\"?><STARTUP>" + sTags + "</STARTUP>");
		return new CapitalMain();
	}

	static string Read(string sFile) => File.ReadAllText(sFile);

	[Fact]
	public void WithoutStartupScriptTheRunEndsWithNoDoneFile()
	{
		// The done file of an earlier run is seeded here so the test can show that a run which
		// stops early still removes it.
		File.WriteAllText(WEB_ECS_DONE_FILE, "last run");
		new CapitalMain();
		Assert.Contains("Agent startup script not found", Read(WEB_ECS_CAPTURE_FILE));
		Assert.False(File.Exists(WEB_ECS_DONE_FILE));
	}

	[Fact]
	public void StartupScriptIsReadAndDeletedAndBrowserIsSet()
	{
		// The two FILETYPE tags are kept in order in alFileTypes. The dates keep their MMddyyyy
		// form.
		CapitalMain main = Run("<LOGINID>provider1</LOGINID><PASSWORD>pw</PASSWORD><NEWPASSWORD>pw2</NEWPASSWORD><RUNMODE>2</RUNMODE><TRANSMITMODE>1</TRANSMITMODE><FILETYPE>835</FILETYPE><FILETYPE>.x</FILETYPE><POSTDATE>03012024</POSTDATE><TODATE>03052024</TODATE><IEVERSION>8</IEVERSION>");
		Assert.Equal("provider1 pw pw2 2 1 03012024 03052024 8", string.Join(" ", main.sUserId, main.sPassword, main.sNewPassword, main.sRunMode, main.sTransmitMode, main.sDownloadFrom, main.sDownloadThru, main.IeVersion));
		Assert.Equal(new object[] { "835", ".x" }, main.alFileTypes.ToArray());
		Assert.False(File.Exists(WEB_ECS_STARTUP_SCRIPT));
		Assert.True(Directory.Exists("Upload"));
		RegistryKey ieKey = Registry.CurrentUser.OpenSubKey(IE_REGISTRY_KEY);
		Assert.Equal(Path.GetFullPath("Download"), ieKey.GetValue("Download Directory"));
		Assert.Equal("no", ieKey.OpenSubKey("New Windows").GetValue("PopupMgr"));
		Assert.Equal(2, Registry.CurrentUser.OpenSubKey(ZONE_MAP_REGISTRY_KEY + @"\localhost\www").GetValue("*"));
	}

	[Fact]
	public void WithTheSiteDownTheUrlIsReportedNotRetrieved()
	{
		// StartSite is not called, so nothing listens on the port.
		Run("<LOGINID>provider1</LOGINID><PASSWORD>secret</PASSWORD>");
		Assert.Contains("could not be retrieved", Read(WEB_ECS_ERROR_FILE));
		Assert.Contains("Did NOT Finish Successfully", Read(WEB_ECS_CAPTURE_FILE));
		Assert.True(File.Exists(WEB_ECS_DONE_FILE));
	}

	[Fact]
	public void LogsInAndOutWithoutTheLastRunsErrorFile()
	{
		File.WriteAllText(WEB_ECS_ERROR_FILE, "last run");
		StartSite();
		CapitalMain main = Run("<LOGINID>provider1</LOGINID><PASSWORD>secret</PASSWORD><TRANSMITMODE>1</TRANSMITMODE>");
		// With TRANSMITMODE 1 and no FILETYPE tag, the agent's file types come out as 999, .arr
		// and Acceptance.
		Assert.Equal(new object[] { "999", ".arr", "Acceptance" }, main.alFileTypes.ToArray());
		Assert.Contains("Login was successful", Read(WEB_ECS_ACTIVITY_FILE));
		Assert.Contains("Click link 'Log Out' in frame logout", Read(WEB_ECS_CAPTURE_FILE));
		Assert.Contains("Finished Successfully", Read(WEB_ECS_CAPTURE_FILE));
		Assert.True(File.Exists(WEB_ECS_DONE_FILE));
	}

	/// <summary>
	/// Each row triggers a different stub message: empty Login ID, empty password, or a mismatch.
	/// The assertion compares the whole error file, so it must hold exactly this one line with code
	/// 5.
	/// </summary>
	[Theory]
	[InlineData("", "secret", "Login ID is invalid or missing")]
	[InlineData("provider1", "", "Password is invalid or missing")]
	[InlineData("provider1", "wrong", "Login ID and/or Password is invalid")]
	public void LoginFailureIsErrorFive(string sUserId, string sPassword, string sMessage)
	{
		StartSite();
		Run("<LOGINID>" + sUserId + "</LOGINID><PASSWORD>" + sPassword + "</PASSWORD>");
		Assert.Equal("5 Login failed, " + sMessage + Environment.NewLine, Read(WEB_ECS_ERROR_FILE));
		Assert.Contains(sMessage, Read(WEB_ECS_ACTIVITY_FILE));
		Assert.Contains("Did NOT Finish Successfully", Read(WEB_ECS_CAPTURE_FILE));
	}

	[Fact]
	public void DownloadsTheRemittanceFilesOfTheDateRange()
	{
		StartSite();
		// Characters 1 to 4 of each name give the month and day of its write time, so A0228.835 is
		// dated 02/28/2024. For the range 02/27–03/01, A, B and C fall inside and D and E fall
		// outside. C0301.999 is still left out of the download.
		foreach (string sFile in new string[] { "A0228.835", "B0301.t01", "C0301.999", "D0226.835", "E0302.835" })
		{
			File.WriteAllText("Site/" + sFile, sFile);
			File.SetLastWriteTime("Site/" + sFile, new DateTime(2024, int.Parse(sFile.Substring(1, 2)), int.Parse(sFile.Substring(3, 2))));
		}
		Directory.CreateDirectory("Download");
		// The final check lists every file in Download and finds only two, so stray.txt must be
		// gone after the run.
		File.WriteAllText("Download/stray.txt", "");
		CapitalMain main = Run("<LOGINID>provider1</LOGINID><PASSWORD>secret</PASSWORD><TRANSMITMODE>4</TRANSMITMODE><POSTDATE>02272024</POSTDATE><TODATE>03012024</TODATE>");
		string[] saDownloaded = Directory.GetFiles("Download");
		Array.Sort(saDownloaded);
		// The files are sorted by path and compared by their contents, which are their own names.
		Assert.Equal(new string[] { "A0228.835", "B0301.t01" }, Array.ConvertAll(saDownloaded, Read));
		Assert.Contains("2 Files have now been downloaded", Read(WEB_ECS_CAPTURE_FILE));
		Assert.Contains("ECS report file 'B0301.t01' downloaded", Read(WEB_ECS_ACTIVITY_FILE));
		Assert.Contains("Finished Successfully", Read(WEB_ECS_CAPTURE_FILE));
		// a transfer page without the get-a-file frame ends the download step with an error
		CapitalMain mainWithoutFrame = new CapitalMain { webScript = main.webScript, ieDriver = new IeDriver() };
		mainWithoutFrame.ieDriver.InitializeCaptureLog(mainWithoutFrame.XmlCaptureWriter);
		// The webScript loaded by the first run is reused. The fresh IeDriver is given the new
		// instance's capture writer before the step is called.
		Assert.False(mainWithoutFrame.DownloadRemittanceFiles());
		Assert.StartsWith("1 Cannot complete file download", Read(WEB_ECS_ERROR_FILE));
	}

	[Fact]
	public void DateRangeRunsAcrossTheMonthEnd()
	{
		ArrayList alDates = new ArrayList();
		// 2024 is a leap year, so the range includes 02/29. Input dates are MMddyyyy and output
		// dates are MM/dd/yyyy.
		GenerateDownloadDateRange("02272024", "03012024", alDates, 0);
		Assert.Equal(new object[] { "02/27/2024", "02/28/2024", "02/29/2024", "03/01/2024" }, alDates.ToArray());
	}

	[Fact]
	public void LinkTableKeepsRowsOfTheDatesAndFileTypes()
	{
		IeDriver driver = new IeDriver();
		driver.ie.Frames["f"] = new HtmlDocument();
		// Row one is dated 03/01 and holds A.835, which matches, and B.999, which matches no type.
		// Row two is dated 03/02, outside the dates. In the second table the date and the link D.t
		// share one cell, and D.t matches .t.
		driver.ie.Frames["f"].LoadHtml("<table><tr><td>03/01/2024</td><td><a href='u1'>A.835</a><a href='u2'>B.999</a></td></tr><tr><td>03/02/2024</td><td><a href='u3'>C.835</a></td></tr></table><table><tr><td>03/01/2024 <a href='u4'>D.t</a></td></tr></table>");
		Hashtable htLinks = new Hashtable();
		driver.GetFileNamesAndLinksFromMultiTableInFrame("f", new ArrayList { "03/01/2024" }, new ArrayList { "835", ".t" }, htLinks);
		// Only A.835 and D.t remain, each keyed by file name to its href.
		Assert.Equal(2, htLinks.Count);
		Assert.Equal("u1", htLinks["A.835"]);
		Assert.Equal("u4", htLinks["D.t"]);
	}
}
