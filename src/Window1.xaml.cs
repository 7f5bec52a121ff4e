/*
 * A serial-port terminal window that keeps its port settings under a current-user registry key and
 * its send templates in conss8.txt on the desktop. OnLoad reads the settings, opens the port with
 * OpenComm and loads the templates into sendText. OpenComm hooks DataReceived and PinChanged,
 * whose handlers run off the UI thread and reach the list box and the CTS/DSR boxes through
 * Dispatcher.Invoke and the two delegates. Received bytes are logged in rows of up to eight, each
 * with a timestamp, an ASCII column and a hex column. The send window edits sendText, writes
 * through m_Comm and takes lockT so its log block and incoming rows do not interleave.
 */
using System;
using System.IO.Ports;
using System.IO;
using System.Collections;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace ConssP
{
    /// <summary>
    /// Window1.xaml の相互作用ロジック
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Send templates, one string per line of conss8.txt. The send window adds to, replaces in
        /// and removes from this list by list-box index, then calls UpdateSendText to rewrite the
        /// file.
        /// </summary>
        public ArrayList sendText;

        /// <summary>
        /// Port settings as stored in the registry. m_nParity is an index (0 None, 1 Odd, 2 Even)
        /// and m_nStop is an index (0 one, 1 one and a half, 2 two); any other value matches no
        /// case in OpenComm, so that property of the port is left unchanged.
        /// </summary>
        public int m_nComPort;
        public int m_nBaudRate;
        public int m_nBit;
        public int m_nParity;
        public int m_nStop;

        /// <summary>
        /// Its event handlers are attached only inside OpenComm, after a successful Open.
        /// </summary>
        public MySerialPort m_Comm;
        /// <summary>
        /// Taken by the receive handler and by the send window around each multi-row log block, so
        /// rows from one block are not split by rows from the other.
        /// </summary>
        public Object lockT;

        /// <summary>
        /// Invoked through the Dispatcher so that serial-thread handlers can add log lines on the
        /// UI thread.
        /// </summary>
        public delegate void AddListItem(string myString);
        public AddListItem delegateAddListItem;

        public delegate void PinChanged(bool bCts, bool bDsr);
        public PinChanged delegatePinChanged;

        private sendText sendTextWnd;

        /// <summary>
        /// The delegates and lockT are created here, before OnLoad, because OpenComm can start
        /// events whose handlers use them.
        /// </summary>
        public Window1()
        {
            InitializeComponent();

            lockT = new Object();
            m_Comm = new MySerialPort(this);
            delegateAddListItem = new AddListItem(AddListItemMethod);

            delegatePinChanged = new PinChanged(PinChangedMethod);
            sendText = new ArrayList();

            sendTextWnd = null;
        }

        /// <summary>
        /// The dialog's return value is not checked: whatever its fields hold after it closes is
        /// copied back, saved and used to reopen the port.
        /// </summary>
        private void m_btnSetting_Click(object sender, RoutedEventArgs e)
        {
            settingWindow win = new settingWindow();

            win.nComPort = m_nComPort ;
            win.nBaudRate = m_nBaudRate;
            win.nBit = m_nBit;
            win.nParity = m_nParity;
            win.nStop = m_nStop;

            win.ShowDialog();

            m_nComPort = win.nComPort;
            m_nBaudRate = win.nBaudRate ;
            m_nBit = win.nBit ;
            m_nParity = win.nParity ;
            m_nStop = win.nStop ;          

            SaveConfig();
            if (!OpenComm())
            {
                MessageBox.Show("COM" + m_nComPort.ToString() + "を開けません");
            }
        }

        /// <summary>
        /// Writes the five settings as int values under the names that OnLoad reads back.
        /// </summary>
        private void SaveConfig()
        {
            String sAllKeyPath = @"HKEY_CURRENT_USER\Software\Velmora\Conss8";

            Registry.SetValue(sAllKeyPath, "ComPort", m_nComPort);
            Registry.SetValue(sAllKeyPath, "BaudRate", m_nBaudRate);
            Registry.SetValue(sAllKeyPath, "Bit", m_nBit);
            Registry.SetValue(sAllKeyPath, "Parity", m_nParity);
            Registry.SetValue(sAllKeyPath, "Stop", m_nStop);
        }

        /// <summary>
        /// Adds one log line and scrolls to it. It must run on the UI thread. Newlines become
        /// spaces and carriage returns are dropped, so "a\r\nb" becomes "a b" and a multi-line
        /// exception text fits in one list entry.
        /// </summary>
        public void AddListItemMethod(String myString)
        {
            myString = myString.Replace("\n", " ");
            myString = myString.Replace("\r", "");   

            int lindex = listBox2.Items.Add(myString);
            listBox2.ScrollIntoView(listBox2.Items[lindex]);
        }

        public void PinChangedMethod(bool bCts, bool bDsr)
        {
            CTS.IsChecked = bCts;
            DSR.IsChecked = bDsr;
        }

        /// <summary>
        /// Runs on the port's event thread; Invoke waits until the UI thread has set both check
        /// boxes from the current CTS and DSR states.
        /// </summary>
        private void m_Comm_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            m_Comm.wnd1.Dispatcher.Invoke(DispatcherPriority.Normal, m_Comm.wnd1.delegatePinChanged, m_Comm.CtsHolding, m_Comm.DsrHolding);
        }

        /// <summary>
        /// Reads up to 1024 bytes and builds a hex string of three characters per byte ("41 ") and
        /// an ASCII string in which bytes below 32 or above 127 show as '.'. It then logs them in
        /// rows of at most 8 bytes. For example, 10 bytes give a row of 8 (i = 8, nLength becomes
        /// 2) and a row of 2 (nLength becomes -6, which ends the loop).
        /// </summary>
        void m_Comm_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            MySerialPort mc = (MySerialPort)sender;
            Byte[] cReadBuffer;
            int nLength;
            String sHex, sASC, sMsg;
            int n;
            int i;
            DateTime dt;

            // An exception from the read or from the UI dispatch is logged; that data is lost.
            cReadBuffer = new Byte[1024];

            try
            {
                nLength = mc.Read(cReadBuffer, 0, 1024);

                sHex = "";
                sASC = "";
                for (n = 0; n < nLength; n++)
                {
                    sHex += String.Format("{0:X2} ", cReadBuffer[n]);
                    if (cReadBuffer[n] < 32 || cReadBuffer[n] > 127)
                    {
                        sASC += ".";
                    }
                    else
                    {
                        sASC += (char)cReadBuffer[n];
                    }
                }

                // Invoke is synchronous, so the rows reach the list in order while the lock is
                // held.
                lock (m_Comm.wnd1.lockT)
                {
                    while (nLength > 0)
                    {
                        i = nLength;
                        if (i > 8)
                        {
                            i = 8;
                        }

                        sMsg = sASC.Substring(0, i);
                        dt = DateTime.Now;
                        // The timestamp is taken again for each row, so rows of one read can show
                        // different milliseconds.
                        String str = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3} ", dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
                        // Pads the ASCII column to exactly 8 characters before the '|', e.g. "AB"
                        // becomes "AB" plus six spaces, so the hex columns line up.
                        sMsg += "        ";
                        sMsg = sMsg.Substring(0, 8);

                        m_Comm.wnd1.Dispatcher.Invoke(DispatcherPriority.Normal, m_Comm.wnd1.delegateAddListItem, str + sMsg + "|" + sHex.Substring(0, i * 3));

                        // Drops the logged row from both strings; the hex string uses 3 characters
                        // per byte, hence i * 3.
                        sASC = sASC.Substring(i);
                        sHex = sHex.Substring(i * 3);

                        nLength -= 8;
                    }
                }
            }
            catch (Exception emsg)
            {
                // BeginInvoke queues the error line and returns without waiting for the UI thread.
                m_Comm.wnd1.Dispatcher.BeginInvoke(DispatcherPriority.Normal, m_Comm.wnd1.delegateAddListItem, emsg.ToString());
            }
        }

        /// <summary>
        /// Closes the port if it is open, applies name, baud rate, data bits, no handshake, parity
        /// and stop bits, then opens it. It logs an "Open" or "Can't open" line and returns true
        /// only when Open succeeded and IsOpen is true. Only UnauthorizedAccessException and
        /// IOException from Open are caught; exceptions from the property setters above the try are
        /// not caught here.
        /// </summary>
        private bool OpenComm()
        {
            String sParity = "";
            String sStop = "";
            bool result = false;
            String sQE = "";

            if (m_Comm.IsOpen)
            {
                m_Comm.Close();
            }

            m_Comm.PortName = "COM" + m_nComPort.ToString();

            m_Comm.BaudRate = m_nBaudRate;
            m_Comm.DataBits = m_nBit;
            m_Comm.Handshake = Handshake.None;
            {
                switch (m_nParity)
                {
                    case 0:
                        sParity = "None";
                        m_Comm.Parity = Parity.None;
                        break;
                    case 1:
                        sParity = "Odd";
                        m_Comm.Parity = Parity.Odd;
                        break;
                    case 2:
                        sParity = "Even";
                        m_Comm.Parity = Parity.Even;
                        break;
                }

                switch (m_nStop)
                {
                    case 0:
                        sStop = "1";
                        m_Comm.StopBits = StopBits.One;
                        break;
                    case 1:
                        sStop = "1.5";
                        m_Comm.StopBits = StopBits.OnePointFive;
                        break;
                    case 2:
                        sStop = "2";
                        m_Comm.StopBits = StopBits.Two;
                        break;
                }

                sQE = "";
                // One timestamp, taken before Open, serves both the success line and the failure
                // line.
                DateTime dt = DateTime.Now;
                String str = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3} ", dt.Hour, dt.Minute, dt.Second, dt.Millisecond);

                try
                {
                    m_Comm.Open();
                    if (m_Comm.IsOpen == true)
                    {
                        // Removing before adding keeps each handler attached once when the port is
                        // reopened after a settings change; removing a handler that was never
                        // added has no effect.
                        m_Comm.DataReceived -= new SerialDataReceivedEventHandler(m_Comm_DataReceived);
                        m_Comm.DataReceived += new SerialDataReceivedEventHandler(m_Comm_DataReceived);
                        m_Comm.PinChanged -= new SerialPinChangedEventHandler(m_Comm_PinChanged);
                        m_Comm.PinChanged += new SerialPinChangedEventHandler(m_Comm_PinChanged);

                        // Removes any bitmap effect from these controls once the port is open.
                        DTR.BitmapEffect = null;
                        RTS.BitmapEffect = null;
                        CTS.BitmapEffect = null;
                        DSR.BitmapEffect = null;
                        m_btnSend.BitmapEffect = null;

                        AddListItemMethod(str + " Open COM" + m_nComPort.ToString() + " " + m_nBaudRate.ToString() + " " + m_nBit.ToString() + " " + sParity + " " + sStop );
                        
                        result = true;
                    }
                }
                catch (System.UnauthorizedAccessException emsg)
                {
                    sQE = emsg.ToString();
                }
                catch (System.IO.IOException emsg)
                {
                    sQE = emsg.ToString();
                }

                // Covers both caught exceptions and an Open that left IsOpen false; in the latter
                // case sQE is empty and no exception text is appended.
                if (result == false)
                {
                    AddListItemMethod(str + " Can't open COM" + m_nComPort.ToString() + " " + m_nBaudRate.ToString() + " " + m_nBit.ToString() + " " + sParity + " " + sStop + sQE);
                }

                return (result);
            }
        }

        /// <summary>
        /// Missing values default to COM1, 9600 baud, 8 data bits, parity index 1 (Odd) and stop
        /// index 0 (one). The (int) casts expect the values to be stored as int, as SaveConfig
        /// writes them.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            String sAllKeyPath = @"HKEY_CURRENT_USER\Software\Velmora\Conss8";

            // Creates the key path so the reads below find an existing key, then closes it;
            // GetValue then returns the given default for each missing value.
            RegistryKey r = Registry.CurrentUser.CreateSubKey(@"Software\Velmora\Conss8");
            r.Close();

            m_nComPort = (int)Registry.GetValue(sAllKeyPath, "ComPort", 1);
            m_nBaudRate = (int)Registry.GetValue(sAllKeyPath, "BaudRate", 9600);
            m_nBit = (int)Registry.GetValue(sAllKeyPath, "Bit", 8);
            m_nParity = (int)Registry.GetValue(sAllKeyPath, "Parity", 1);
            m_nStop = (int)Registry.GetValue(sAllKeyPath, "Stop", 0);

            // A failed open only shows a message; the templates below are still loaded.
            if (!OpenComm())
            {
                MessageBox.Show("COM" + m_nComPort.ToString() + "を開けません");
            }

            String f1;
            f1 = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            f1 += @"\conss8.txt";

            // Each line of the file becomes one template; if the file is missing, an empty one is
            // created so that later saves have a file to replace.
            if (System.IO.File.Exists(f1))
            {
                String line;
                System.IO.StreamReader file = System.IO.File.OpenText(f1);
                while ((line = file.ReadLine()) != null)
                {
                    sendText.Add(line);
                }
                file.Close();
            }
            else
            {
                StreamWriter sr = File.CreateText(f1);
                sr.Close(); 
            }
        }

        /// <summary>
        /// Rewrites the whole file from sendText; CreateText truncates any existing content.
        /// </summary>
        public void UpdateSendText()
        {
            String f1;
            f1 = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            f1 += @"\conss8.txt";

            StreamWriter sr = File.CreateText(f1);

            foreach (String line in sendText)
            {
                sr.WriteLine(line);
            }
            sr.Close();
        }

        /// <summary>
        /// Sets the RTS line from the check box's current state.
        /// </summary>
        private void RTS_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox c = (CheckBox)sender;

            m_Comm.RtsEnable = c.IsChecked.Value;
        }

        /// <summary>
        /// Sets the DTR line from the check box's current state.
        /// </summary>
        private void DTR_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox c = (CheckBox)sender;

            m_Comm.DtrEnable = c.IsChecked.Value;
        }

        /// <summary>
        /// Keeps at most one send window: any earlier one is closed first. wnd1 must be set before
        /// Show, because the new window's OnLoad reads wnd1.sendText.
        /// </summary>
        private void m_btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (sendTextWnd != null)
            {
                sendTextWnd.Close();
            }

            sendTextWnd = new sendText();
            sendTextWnd.wnd1 = this;
            sendTextWnd.Show();
            sendTextWnd.Focus();
        }

        /// <summary>
        /// Closes the modeless send window together with this one.
        /// </summary>
        private void OnUnload(object sender, RoutedEventArgs e)
        {
            if (sendTextWnd != null)
            {
                sendTextWnd.Close();
            }
        }

        private void listBox2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Writes every log entry as one line to the chosen file, then opens it through the shell
        /// (UseShellExecute), so the program registered for that file type shows it.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.InitialDirectory = (Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
            dlg.Filter = "text file(*.txt)|*.txt|all file(*.*)|*.*";
            dlg.FileName = "ConssP_Result.txt";
            if ((bool)dlg.ShowDialog())
            {
                // StreamWriterクラスを生成する。
                System.IO.StreamWriter sw = System.IO.File.CreateText(dlg.FileName);

                for (int i = 0; i < listBox2.Items.Count; i++)
                {
                    sw.WriteLine(listBox2.Items[i].ToString());
                }

                // ファイルを閉じます。
                sw.Close();

                
                Process p = new Process();
                p.StartInfo.Verb = "OPEN";
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.FileName = dlg.FileName;
                p.Start();

            }
        }
    }
}
