using System;
using System.Windows.Forms;

////////////////////////////////////////////////////////////////////////////////

namespace WebEcs
{
	// the agent's window: once shown, it runs the agent's steps through the web driver and closes
	public class Navinet : Form
	{
		public CapitalMain capitalMain;

		// window for this agent
		public Navinet(CapitalMain main)
		{
			capitalMain = main;
			Text = "NaviNet";
			Shown += new EventHandler(RunAgent);
		}

		// hand the web driver to the agent, automate the website, then close
		void RunAgent(object sender, EventArgs e)
		{
			capitalMain.ieDriver = capitalMain.webDriver;
			capitalMain.AutomateWebsite();
			Close();
		}
	}

	// the same window for the web-browser branch
	public class WebViewer : Navinet
	{
		// window for this agent
		public WebViewer(CapitalMain main) : base(main)
		{
			Text = "Web Viewer";
		}
	}
}
