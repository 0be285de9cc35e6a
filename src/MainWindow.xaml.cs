/*
 * Drives one serial card-reader connection: the user picks a port and log file, and connecting
 * opens the port and saves both choices. Reader text is buffered until a Wiegand data line and
 * bit-length line arrive together. The length picks a decoder that turns the hex data into a
 * serial, which is shown, copied to the clipboard, logged and, if enabled, pasted with Ctrl+V.
 * Check boxes write their flags straight through Configuration to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows;
using Forms = System.Windows.Forms;

namespace PacsEnroller
{
    using System.Windows.Controls;


    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Created once; ConnectBtn_Loaded sets its line settings and handler, and ConnectBtn_Click
        /// sets the port name before each open.
        /// </summary>
        private SerialPort serialPort = new SerialPort();
        /// <summary>
        /// Last decoded serial, or -1 when none is valid; CopyClipboardBtn_Click copies it only
        /// when non-negative.
        /// </summary>
        private long wiegandNum = -1;
        private string cardData = "";
        private static readonly string iVersion = Forms.Application.ProductVersion;
        /// <summary>
        /// Maps a Wiegand bit length to a function that extracts the serial from the raw value;
        /// lengths without an entry are reported as unsupported.
        /// </summary>
        private static readonly IDictionary<int, Func<long, long>> DecodeSerials = new Dictionary<int, Func<long, long>>();

        public MainWindow()
        {
            InitializeComponent();

            // auto-paste settings
            SerialLogPath.Text    = Configuration.GetSerialLogPath();
            chbAutoPasted.IsChecked    = Configuration.IsAutoPasteSerial();
            // Reading this flag also rewrites the Run registry value when it disagrees with the
            // stored setting.
            chbLaunchOnStart.IsChecked = Configuration.IsRunWhenComputerStarts();

            // add more decoders here
            DecodeSerials[37] = w => (w >> 4) & 0x07FFFFFFFF;
            DecodeSerials[35] = w => (w >> 6) & 0x0000FFFFF;
        }
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            refreshPorts();
        }
        /// <summary>
        /// Runs on load, so the fixed 115200 8N1 settings and handler are in place before any open.
        /// </summary>
        private void ConnectBtn_Loaded(object sender, RoutedEventArgs e)
        {
            // connect serial port
            serialPort.BaudRate = 115200;
            serialPort.DataBits = 8;
            serialPort.Handshake = Handshake.None;
            serialPort.Parity = Parity.None;
            serialPort.StopBits = StopBits.One;
            serialPort.DataReceived += serialPortDataReceived;
        }

        /// <summary>
        /// The log path is checked only when connecting: an empty path aborts, a missing file in an
        /// existing folder is created empty, and a missing folder aborts.
        /// </summary>
        private void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ConnectBtn.Content.Equals("Disconnect"))
            {
                // disconnect -> the log file is not needed
            }
            else if (string.IsNullOrEmpty(SerialLogPath.Text))
            {
                MessageBox.Show("Invalid Serial Log File.", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            else if (System.IO.File.Exists(SerialLogPath.Text))
            {
                // exist file -> nothing to do
            }
            else
            {
                string dir = System.IO.Path.GetDirectoryName(SerialLogPath.Text);
                if (System.IO.Directory.Exists(dir))
                {
                    // create empty file
                    using (var f = System.IO.File.Create(SerialLogPath.Text))
                    { }
                }
                else
                {
                    MessageBox.Show("Cannot found directory: '" + dir + "'", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // connect/disconnect
            CopyClipboardBtn.IsEnabled = false;
            System.Windows.Clipboard.Clear();
            if (ConnectBtn.Content.Equals("Disconnect"))
            {
                serialPort.Close();
                ConnectBtn.Content = "Connect";
                LogBox.Text = "Disconnected.";
            }
            else
            {
                if (SerialPortBox.Items.Count == 0)
                {
                    LogBox.Text = "Please connect a reader!";
                    return;
                }
                // Port and log path are saved only after Open succeeds; any failure in opening or
                // saving shows the same message.
                try
                {
                    serialPort.PortName = SerialPortBox.Text;
                    serialPort.Open();

                    LogBox.Text = "Connected.";
                    ConnectBtn.Content = "Disconnect";

                    // save select COM
                    Configuration.SetCOM(SerialPortBox.Text);
                    Configuration.SetSerialLogPath(SerialLogPath.Text);
                    Configuration.SubmitSetting();
                }
                catch
                {
                    LogBox.Text = "Cannot connect!";
                }
            }
        }
        /// <summary>
        /// Runs on a SerialPort worker thread, so every UI and clipboard change goes through
        /// Dispatcher.Invoke, which waits for the UI thread.
        /// </summary>
        private void serialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                cardData += serialPort.ReadExisting();
                if (cardData == null)
                    return;

                // Only the first complete block in the buffer is handled per event; incomplete
                // text stays buffered until later reads finish it.
                var wieReg = new Regex(@"Info: Wiegand data : (?<data>\w+)\r\nInfo: WIEGAND Bit Len: (?<len>\d+)\r\n");
                var wieMat = wieReg.Match(cardData);
                if (wieMat.Success)
                {
                    // Resetting first means a failed parse leaves no stale serial for the copy
                    // button.
                    wiegandNum = -1;

                    try
                    {
                        var wieLen = int.Parse(wieMat.Groups["len"].Value);
                        if (!DecodeSerials.ContainsKey(wieLen))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                CopyClipboardBtn.IsEnabled = false;
                                LogBox.Text = "Don't support Wiegand with length = " + wieLen + ".\r\nPlease try again.";
                            });
                            // The finally block still runs, so the unsupported block is cut from
                            // the buffer.
                            return; // not support yet, continue search for others.
                        }

                        var data = wieMat.Groups["data"].Value;
                        // Hex digits beyond what a long holds make Parse throw, reaching the catch
                        // below.
                        wiegandNum = Int64.Parse(data, NumberStyles.HexNumber);

                        wiegandNum = DecodeSerials[wieLen](wiegandNum);

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CopyClipboardBtn.IsEnabled = true;
                            System.Windows.Clipboard.SetDataObject(wiegandNum + "");
                            LogBox.Text = "Serial Number = " + wiegandNum + "\r\n\r\nCopied to clipboard.";

                            Configuration.AppendSerial(wiegandNum);
                            if (Configuration.IsAutoPasteSerial())
                            {
                                // SendWait types Ctrl+V into whichever window is active, so the
                                // serial lands wherever the cursor is.
                                Forms.SendKeys.SendWait("^v");
                            }
                        });
                    }
                    catch
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            LogBox.Text = "Cannot read data correctly.\r\nPlease try again!";
                            CopyClipboardBtn.IsEnabled = false;
                        });
                    }
                    finally
                    {
                        // keep left data for next data
                        cardData = cardData.Substring(wieMat.Index + wieMat.Length);
                    }
                }
            }
            catch
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LogBox.Text = "There's a problem.\r\nPlease disconnect and reconnect the reader!";
                    CopyClipboardBtn.IsEnabled = false;
                });
            }
        }
        private void CopyClipboardBtn_Click(object sender, RoutedEventArgs e)
        {
            if (wiegandNum >= 0)
                System.Windows.Clipboard.SetDataObject(wiegandNum + "");
        }
        private void SerialLogBtn_Click(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.FileName = ""; // Default file name
            openFileDialog.DefaultExt = ".log"; // Default file extension
            openFileDialog.Filter = "Serial Log (*.log, *.txt)| *.log;*.txt"; // Filter files by extension
            openFileDialog.Multiselect = false; // Only 1 file

            var curPath = SerialLogPath.Text;
            // A path containing ':' is taken as absolute and preselected in the dialog.
            if (!String.IsNullOrEmpty(curPath) && curPath.Contains(":"))
            {
                openFileDialog.FileName = curPath;
            }

            // Show save file dialog box
            var result = openFileDialog.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                SerialLogPath.Text = openFileDialog.FileName;
            }
        }
        private void serialPortBoxLoaded(object sender, RoutedEventArgs e)
        {
            // get all serial ports
            refreshPorts();
        }
        /// <summary>
        /// Reselects the port saved by Configuration, else the first; with no ports nothing is
        /// selected and Connect reports that a reader is missing.
        /// </summary>
        private void refreshPorts()
        {
            var ports = SerialPort.GetPortNames();
            SerialPortBox.Items.Clear();
            int selectedIdx = 0;
            for (int i = 0; i < ports.Length; i++)
            {
                SerialPortBox.Items.Add(ports[i]);
                if (ports[i].Equals(Configuration.GetCOM()))
                    selectedIdx = i;
            }
            if (ports.Length > 0)
                SerialPortBox.SelectedIndex = selectedIdx;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Appends the assembly's product version to the window title.
            form.Title += iVersion;
        }

        /// <summary>
        /// IsChecked is nullable, so == true treats an indeterminate state as off; the choice is
        /// written to disk at once.
        /// </summary>
        private void chbLaunchOnStart_Click(object sender, RoutedEventArgs e)
        {
            Configuration.SetRunWhenComputerStarts(chbLaunchOnStart.IsChecked == true);
            Configuration.SubmitSetting();
        }
        private void chbAutoPasted_Click(object sender, RoutedEventArgs e)
        {
            Configuration.SetAutoPasteSerial(chbAutoPasted.IsChecked == true);
            Configuration.SubmitSetting();
        }
    }
}
