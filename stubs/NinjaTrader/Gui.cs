// Stands in for the parts of NinjaTrader 8's host program that an add-on meets: the add-on base
// class and its states, the Control Center window and its menu items. NinjaTrader itself creates
// the add-on, sets its State and calls these methods; nothing here does.
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, Active, Terminated }

    public abstract class AddOnBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; set; }
        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}

namespace NinjaTrader.Gui
{
    public class ControlCenter : Window
    {
        /// <summary>The first element of this window's logical tree with the given name.</summary>
        public DependencyObject FindFirst(string name) { return LogicalTreeHelper.FindLogicalNode(this, name); }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTMenuItem : MenuItem { }
}
