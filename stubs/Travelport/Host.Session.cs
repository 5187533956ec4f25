// Stand-in for Travelport Smartpoint's signed-in session (the host program, not served): loads one
// JSON file into the current terminal, whose connection is an in-memory Galileo host.
using System.IO;
using Newtonsoft.Json.Linq;
using Travelport.Smartpoint.Controls;
using Travelport.Smartpoint.Controls.ConnectionControl;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData.Factory;

namespace Travelport.Smartpoint.Helpers.Core
{
    /// <summary>
    /// The stand-in session: one call loads it. With "SignedIn": false the terminal has no
    /// Galileo factory, which stands for "not signed in".
    /// </summary>
    public static class HostSession
    {
        /// <summary>The host of the loaded session, or null when not signed in.</summary>
        public static GalileoDesktopFactory Host { get; private set; }

        public static GalileoDesktopFactory Load(string jsonPath)
        {
            return Load(JObject.Parse(File.ReadAllText(jsonPath)));
        }

        public static GalileoDesktopFactory Load(JObject session)
        {
            UIHelper.Instance.TerminalMessages.Clear();
            UIHelper.Instance.Popups.Clear();
            UIHelper.Instance.MessageBoxes.Clear();
            CoreHelper.Instance.HostCommands.Clear();

            bool signedIn = session["SignedIn"] == null || (bool)session["SignedIn"];
            Host = signedIn ? new GalileoDesktopFactory(session) : null;
            UIHelper.Instance.CurrentTEControl = new TEControl { Connection = new Connection(Host) };
            return Host;
        }
    }
}
