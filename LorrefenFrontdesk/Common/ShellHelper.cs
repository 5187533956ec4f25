using Lorrefen.TravMis.Common;
using System.Windows;
using Travelport.Smartpoint.Controls;
using Travelport.Smartpoint.Helpers.Core;
using Travelport.Smartpoint.Helpers.UI;

namespace Lorrefen.Frontdesk.Common
{

    /// <summary>
    /// Helper class for Shell.
    /// </summary>
    internal static class ShellHelper
    {
        private static SmartMenuItem menuItem;

        /// <summary>
        /// Create and configure the custom Tools menu item for the plugins.
        /// </summary>
        public static void CreateToolsMenuItem()
        {
            menuItem = new SmartMenuItem();
            menuItem.Keyword = "LorrefenFrontdesk";
            menuItem.Header = "Lorrefen Frontdesk";

            menuItem.Style = (Style)UIHelper.Instance.CurrentTEControl.SmartTerminalWindow.FindResource("TopItemSecundaryPopup");

            UIHelper.Instance.SetMenuItemInToolsMenu(menuItem, UIHelper.Instance.CurrentSmartpointUserControl);

            SmartMenuItem resetKeyMenuItem = new SmartMenuItem();
            resetKeyMenuItem.Keyword = "ResetApiKey";
            resetKeyMenuItem.Header = "Reset API Key";
            resetKeyMenuItem.Click += (sender, e) =>
            {
                CoreHelper.Instance.DoEvents();
                PluginAuth.Instance.ClearApiKey();
                Helper.ShowMessageBox("API key has been cleared. Click the Lorrefen Frontdesk button to enter a new key.");
            };
            menuItem.Items.Add(resetKeyMenuItem);
        }

        /// <summary>
        /// Add a menu item under the custom tools menu that sends the given
        /// terminal command.
        /// </summary>
        public static void AddMenuItems(string header, string keyword, string command, string message)
        {
            SmartMenuItem subMenuItem = new SmartMenuItem();
            subMenuItem.Keyword = keyword;
            subMenuItem.Header = keyword;
            subMenuItem.Click += (sender, e) =>
            {
                CoreHelper.Instance.DoEvents();

                if (!string.IsNullOrEmpty(command))
                {
                    Helper.SendTerminalCommand(command, delay: true);
                }
            };
            menuItem.Items.Add(subMenuItem);
        }
    }
}
