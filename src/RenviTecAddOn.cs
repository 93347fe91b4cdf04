/*
 * Hooks the add-on into NinjaTrader's lifecycle and its Control Center. NinjaTrader drives
 * OnStateChange: the name and description are set first, ZkEngine runs while the add-on is Active,
 * and it stops when the add-on is Terminated. The window callbacks add one menu item when a
 * Control Center opens and take it off again when that window closes. Clicking the item opens or
 * raises the single RenviTec window.
 */
using System;
using System.Linq;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    /// <summary>
    /// The class NinjaTrader creates. It starts ZkEngine when NinjaTrader is up, stops it when
    /// NinjaTrader closes, and puts a "RenviTec" item into the Control Center's New menu.
    /// </summary>
    public class RenviTecAddOn : AddOnBase
    {
        private NTMenuItem newMenu, menuItem;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "RenviTec";
                Description = "Sends the closed trades of the ticked accounts to RenviTec.";
            }
            else if (State == State.Active) ZkEngine.Start(this);
            else if (State == State.Terminated) ZkEngine.Stop(this);
        }

        /// <summary>
        /// This runs for every window NinjaTrader opens, so anything that is not a Control Center
        /// with a New menu is left alone.
        /// </summary>
        protected override void OnWindowCreated(Window window)
        {
            ControlCenter controlCenter = window as ControlCenter;
            if (controlCenter == null) return;
            newMenu = controlCenter.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (newMenu == null) return;
            menuItem = new NTMenuItem { Header = "RenviTec" };
            menuItem.Click += OnMenuItemClick;
            newMenu.Items.Add(menuItem);
        }

        protected override void OnWindowDestroyed(Window window)
        {
            // Only the Control Center that received the item cleans up. The handler is unhooked
            // and both references are cleared, so a Control Center opened later starts from
            // nothing.
            if (!(window is ControlCenter) || menuItem == null) return;
            if (newMenu != null && newMenu.Items.Contains(menuItem)) newMenu.Items.Remove(menuItem);
            menuItem.Click -= OnMenuItemClick;
            menuItem = null;
            newMenu = null;
        }

        /// <summary>
        /// Any failure while opening the window goes to ZkEngine.ReportError and never leaves this
        /// click handler.
        /// </summary>
        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // One window at a time: the open one is brought forward.
                RenviTecWindow open = Application.Current.Windows.OfType<RenviTecWindow>().FirstOrDefault();
                if (open == null) { new RenviTecWindow().Show(); return; }
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Activate();
            }
            catch (Exception error) { ZkEngine.ReportError("Could not open the RenviTec window", error); }
        }
    }
}
