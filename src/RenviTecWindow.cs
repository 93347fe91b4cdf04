/*
 * Shows the engine's state and sends the user's actions back to it, in one window built entirely
 * in code. Every redraw reads one ZkEngine.Snapshot() and sets every control from it, so the
 * window keeps no state of its own between redraws. ZkEngine.Changed can fire on any thread, so
 * each redraw is queued onto the window's Dispatcher. The window subscribes to Changed in its
 * constructor and unsubscribes when it closes. Every control and every redraw runs inside Guard,
 * so an exception is reported to the engine and not thrown into WPF.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    /// <summary>
    /// The window the user works in, built in code. It shows ZkEngine.Snapshot() and follows
    /// ZkEngine.Changed from opening to closing; every control calls one ZkEngine method.
    /// </summary>
    public sealed class RenviTecWindow : Window
    {
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold };
        private readonly TextBlock message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly TextBlock waiting = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        private readonly StackPanel connectPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        private readonly TextBox code = new TextBox();
        private readonly Button disconnect = new Button { Content = "Disconnect", Margin = new Thickness(0, 6, 0, 0) };
        private readonly Button tryNow = new Button { Content = "Try now", Margin = new Thickness(0, 6, 0, 0) };
        private readonly StackPanel accounts = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        private readonly ListBox events = new ListBox { Height = 180, Margin = new Thickness(0, 4, 0, 0) };

        public RenviTecWindow()
        {
            Title = "RenviTec";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            Button connect = new Button { Content = "Connect", Margin = new Thickness(0, 4, 0, 0) };
            // The code is passed as typed. Any clean-up of its text happens inside the engine.
            connect.Click += (sender, e) => Guard(() => ZkEngine.ConnectAsync(code.Text));
            disconnect.Click += (sender, e) => Guard(() =>
            {
                // The engine disconnects only on Yes. Any other answer leaves the session as it
                // is.
                if (MessageBox.Show(this, UiText.DisconnectConfirm, "RenviTec", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    ZkEngine.DisconnectAsync();
            });
            tryNow.Click += (sender, e) => Guard(ZkEngine.TryNow);
            connectPanel.Children.Add(code);
            connectPanel.Children.Add(connect);
            connectPanel.Children.Add(new TextBlock { Text = UiText.ConnectHelp, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            foreach (UIElement element in new UIElement[] { status, message, waiting, connectPanel, disconnect, tryNow,
                new TextBlock { Text = "Accounts", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 0) }, accounts,
                new TextBlock { Text = "Recent events", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 0) }, events })
                panel.Children.Add(element);
            Content = panel;
            // Changed is a static event, so it would keep the window reachable after closing. The
            // Closed handler removes it for that reason.
            ZkEngine.Changed += OnEngineChanged;
            Closed += (sender, e) => ZkEngine.Changed -= OnEngineChanged;
            // The first draw happens here, before any Changed arrives, so the window never opens
            // empty.
            Guard(Refresh);
        }

        /// <summary>ZkEngine raises Changed on its own threads; the window redraws on its Dispatcher.</summary>
        private void OnEngineChanged() { Dispatcher.BeginInvoke(new Action(() => Guard(Refresh))); }

        /// <summary>
        /// Every click handler and redraw goes through this method. An exception becomes a
        /// ReportError event instead of an unhandled exception on the UI thread.
        /// </summary>
        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception error) { ZkEngine.ReportError("The RenviTec window failed", error); }
        }

        private void Refresh()
        {
            EngineSnapshot snapshot = ZkEngine.Snapshot();
            SessionSnapshot session = snapshot.Session;
            status.Text = UiText.Status(session.Status, session.EmailMasked, session.NextTryMs);
            message.Text = session.Message ?? "";
            message.Visibility = string.IsNullOrEmpty(session.Message) ? Visibility.Collapsed : Visibility.Visible;
            waiting.Text = "Trades waiting: " + session.Waiting;
            // Whether a token is held decides the layout. With no token the code box and Connect
            // button show; with a token only Disconnect shows.
            connectPanel.Visibility = session.HasToken ? Visibility.Collapsed : Visibility.Visible;
            disconnect.Visibility = session.HasToken ? Visibility.Visible : Visibility.Collapsed;
            // Try now is shown only while the engine is waiting to retry, that is when Offline or
            // Paused.
            tryNow.Visibility = session.Status == ZkStatus.Offline || session.Status == ZkStatus.Paused ? Visibility.Visible : Visibility.Collapsed;
            // The check boxes are rebuilt on every redraw, each with a new handler. The old boxes
            // and their handlers are dropped together.
            accounts.Children.Clear();
            foreach (AccountChoice choice in snapshot.Accounts)
            {
                string name = choice.Name;
                CheckBox box = new CheckBox { Content = new TextBlock { Text = name }, IsChecked = choice.Enabled };
                // WPF has already flipped IsChecked when Click runs, so the engine receives the
                // box's new state.
                box.Click += (sender, e) => Guard(() => ZkEngine.SetAccountAsync(name, box.IsChecked == true));
                accounts.Children.Add(box);
            }
            // The list is swapped for the snapshot's copy each time instead of being updated item
            // by item.
            events.ItemsSource = snapshot.Events;
        }
    }
}
