/*
 * Connects to a local publish/subscribe stream of trade events over NetMQ and mirrors it in a live
 * WPF grid and a rolling log. Connecting picks a port from the channel combo box, subscribes to
 * every message and starts a background loop that owns the socket until its cancellation token
 * fires. Each received frame is marshalled to the UI thread, logged, split on '|' and applied as
 * an OPEN, MODIFY or CLOSE against the Trades collection keyed by master ticket. TradeModel raises
 * change notifications so edits to existing rows show without rebinding the grid.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NetMQ;
using NetMQ.Sockets;
using Application = System.Windows.Application;

namespace CSharpDashboard
{
    // Update UI using INotifyPropertyChanged model class so it remains dynamic
    public class TradeModel : INotifyPropertyChanged
    {
        private string _masterTicket;
        public string MasterTicket { get => _masterTicket; set { _masterTicket = value; OnPropertyChanged("MasterTicket"); } }

        private string _symbol;
        public string Symbol { get => _symbol; set { _symbol = value; OnPropertyChanged("Symbol"); } }

        private string _type;
        /// <summary>
        /// Type also raises TypeColor because that property is computed from Type and would
        /// otherwise keep showing the old color.
        /// </summary>
        public string Type { get => _type; set { _type = value; OnPropertyChanged("Type"); OnPropertyChanged("TypeColor"); } }

        private string _lots;
        public string Lots { get => _lots; set { _lots = value; OnPropertyChanged("Lots"); } }

        private string _openPrice;
        public string OpenPrice { get => _openPrice; set { _openPrice = value; OnPropertyChanged("OpenPrice"); } }

        private string _status;
        public string Status { get => _status; set { _status = value; OnPropertyChanged("Status"); } }

        private string _mappingDetail;
        public string MappingDetail { get => _mappingDetail; set { _mappingDetail = value; OnPropertyChanged("MappingDetail"); } }

        /// <summary>
        /// Only the exact string "BUY" gives green; "SELL", null or anything else gives red.
        /// </summary>
        public string TypeColor => Type == "BUY" ? "#3FB950" : "#F85149";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handed to the listener task on connect; after that the listener, not this field,
        /// disposes it.
        /// </summary>
        private SubscriberSocket _subSocket;
        private CancellationTokenSource _cts;
        private bool _isConnected = false;

        public ObservableCollection<TradeModel> Trades { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            // The grid binds to this same instance, so rows added or removed later appear without
            // resetting ItemsSource.
            Trades = new ObservableCollection<TradeModel>();
            GridTrades.ItemsSource = Trades;

            // Ensures the listener is cancelled when the window closes.
            Closing += MainWindow_Closing;
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            if (_isConnected) return;

            int targetPort = ComboChannel.SelectedIndex == 0 ? 5559 : 5569;
            string address = $"tcp://localhost:{targetPort}";

            _subSocket = new SubscriberSocket();
            try
            {
                _subSocket.Connect(address);
                // An empty prefix matches every message the publisher sends.
                _subSocket.Subscribe(""); // Subscribe to all incoming updates
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("ZMQ Socket Connection Failed: " + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // The early return leaves _isConnected false and the buttons unchanged, so the
                // user can try again.
                _subSocket?.Dispose();
                return;
            }

            // A fresh token source per connection; the listener captures this token, so cancelling
            // it stops only that loop.
            _cts = new CancellationTokenSource();
            _isConnected = true;

            BtnConnect.IsEnabled = false;
            BtnDisconnect.IsEnabled = true;
            ComboChannel.IsEnabled = false;

            // Shows only the first space-separated word of the combo text, e.g. "Channel A (5559)"
            // shows "Channel".
            TxtStatus.Text = "CONNECTED (" + ComboChannel.Text.Split(' ')[0] + ")";
            TxtStatus.Foreground = System.Windows.Media.Brushes.LightGreen;

            ListLogs.Items.Add($">> Connected dashboard receiver to {address}");

            // Use an asynchronous continuous background listening loop on background thread
            // The listener owns the socket from here and disposes it when its loop ends.
            Task.Run(() => ListenToZmqStream(_subSocket, _cts.Token));
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            DisconnectSocket();
        }

        private void DisconnectSocket()
        {
            if (!_isConnected) return;

            // Cancel only signals; the loop sees it after its current receive, which waits at most
            // 200 ms.
            _cts?.Cancel();
            _isConnected = false;

            // The listener disposes the socket once its current receive returns.
            _subSocket = null;

            BtnConnect.IsEnabled = true;
            BtnDisconnect.IsEnabled = false;
            ComboChannel.IsEnabled = true;

            TxtStatus.Text = "STATUS: DISCONNECTED";
            TxtStatus.Foreground = System.Windows.Media.Brushes.Gray;
            ListLogs.Items.Add(">> Disconnected from bridge channel.");
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it touches no UI elements directly.
        /// </summary>
        private void ListenToZmqStream(SubscriberSocket socket, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Short blocking recv without blocking UI thread
                    if (socket.TryReceiveFrameString(TimeSpan.FromMilliseconds(200), out string msg))
                    {
                        // Invoke waits for the UI thread, so messages are applied one at a time in
                        // arrival order, and Trades and ListLogs are only changed on the UI thread
                        // that owns them.
                        Dispatcher.Invoke(() => ProcessZmqMessage(msg));
                    }
                }
                catch (Exception) { }
            }
            // Disposal happens here, after the last receive, so the socket is never closed while a
            // receive is in progress.
            socket.Dispose();
        }

        private void ProcessZmqMessage(string msg)
        {
            // Append to logs
            ListLogs.Items.Add($"[{DateTime.Now:HH:mm:ss}] >> {msg}");
            // Keeps at most 100 log entries: the 101st add drops the oldest.
            if (ListLogs.Items.Count > 100) ListLogs.Items.RemoveAt(0);
            ListLogs.ScrollIntoView(ListLogs.Items[ListLogs.Items.Count - 1]);

            // Protocol: OPEN|ticket|symbol|type(0 BUY / 1 SELL)|lots|price|sl|tp|comment
            // Protocol: MODIFY|ticket|lots|sl|tp
            // Protocol: CLOSE|ticket
            string[] parts = msg.Split('|');
            // Every action needs at least an action name and a ticket.
            if (parts.Length < 2) return;

            string action = parts[0];
            string ticket = parts[1];

            if (action == "OPEN")
            {
                // Nine fields are required even though only indices 2 to 5 are read, e.g.
                // "OPEN|123|EURUSD|0|0.10|1.1000|0|0|x" yields a BUY of 0.10 at 1.1000.
                if (parts.Length < 9) return;

                string symbol = parts[2];
                // Any value other than "0" is treated as SELL.
                string side = parts[3] == "0" ? "BUY" : "SELL";
                string lots = parts[4];
                string price = parts[5];

                // Check if trade already exists, to avoid duplicates
                RemoveTradeByTicket(ticket);

                // The new row is appended, so a repeated OPEN moves the ticket to the end of the
                // grid.
                Trades.Add(new TradeModel
                {
                    MasterTicket = ticket,
                    Symbol = symbol,
                    Type = side,
                    Lots = lots,
                    OpenPrice = price,
                    Status = "COPIED",
                    MappingDetail = "Active Mapping (GV synced)"
                });
            }
            else if (action == "MODIFY")
            {
                // Only lots is applied; an unknown ticket is silently ignored.
                if (parts.Length < 5) return;
                string lots = parts[2];

                var existing = FindTradeByTicket(ticket);
                if (existing != null)
                {
                    existing.Lots = lots;
                    existing.Status = "MODIFIED";
                }
            }
            else if (action == "CLOSE")
            {
                // A CLOSE for a ticket not in the grid does nothing.
                RemoveTradeByTicket(ticket);
            }
        }

        /// <summary>
        /// Linear scan returning the first match, or null when no row has that ticket.
        /// </summary>
        private TradeModel FindTradeByTicket(string ticket)
        {
            foreach (var trade in Trades)
            {
                if (trade.MasterTicket == ticket) return trade;
            }
            return null;
        }

        private void RemoveTradeByTicket(string ticket)
        {
            var trade = FindTradeByTicket(ticket);
            if (trade != null)
            {
                Trades.Remove(trade);
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Does nothing if the user already disconnected.
            DisconnectSocket();
        }
    }
}
