/*
 * A serial-port settings dialog that works on five integer fields: the caller sets them before
 * showing the window, Window_Loaded fills each combo box and preselects the entry matching the
 * stored value, and btnConfirm_Click turns the chosen entries back into those integers and closes
 * the window. If the window is closed any other way, the fields keep the values they were given.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace ConssP
{
    /// <summary>
    /// settingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class settingWindow : Window
    {
        /// <summary>
        /// Port number without its name prefix, so 3 for "COM3".
        /// </summary>
        public int nComPort;
        public int nBaudRate;
        public int nBit;
        /// <summary>
        /// Parity code: 0 none, 1 odd, 2 even.
        /// </summary>
        public int nParity;
        /// <summary>
        /// Stop-bit code: 0 for one, 1 for one and a half, 2 for two.
        /// </summary>
        public int nStop;

        public settingWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only ports currently present are listed, so a stored port that is gone leaves
            // nothing selected.
            string[] ports = SerialPort.GetPortNames();
            int crnt;
            foreach(string port in ports)
            {
                crnt = cmbComPort.Items.Add(port);
                // Parses what follows the first three characters of the name, so "COM12" becomes
                // 12 and is compared with nComPort.
                if(Convert.ToInt32(port.Substring(3)) == nComPort)
                {
                    cmbComPort.SelectedIndex = crnt;
                }
            }

            // A stored rate outside this list leaves the box unselected.
            int[] nBauds = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
            foreach(int nBau in nBauds)
            {
                crnt = cmbBau.Items.Add(nBau);
                if(nBau == nBaudRate)
                {
                    cmbBau.SelectedIndex = crnt;
                }
            }

            int[] nBits = { 7, 8 };
            // The loop variable hides the field, so the stored value is read through this.nBit.
            foreach(int nBit in nBits)
            {
                crnt = cmbBit.Items.Add(nBit);
                if(nBit == this.nBit)
                {
                    cmbBit.SelectedIndex = crnt;
                }
            }

            // The labels mean none, even and odd, mapped to codes 0, 2 and 1.
            String[] nParitys = { "無", "偶数", "奇数" };
            foreach (string nParity in nParitys)
            {
                crnt = cmbPari.Items.Add(nParity);
                if (nParity.Equals("無") && this.nParity == 0)
                {
                    cmbPari.SelectedIndex = crnt;
                }
                if (nParity.Equals("偶数") && this.nParity == 2)
                {
                    cmbPari.SelectedIndex = crnt;
                }
                if (nParity.Equals("奇数") && this.nParity == 1)
                {
                    cmbPari.SelectedIndex = crnt;
                }
            }

            String[] nStops = { "1", "1.5", "2" };
            foreach(string nStop in nStops)
            {
                crnt = cmbStop.Items.Add(nStop);
                if(nStop.Equals("1") && this.nStop == 0)
                {
                    cmbStop.SelectedIndex = crnt;
                }
                if (nStop.Equals("1.5") && this.nStop == 1)
                {
                    cmbStop.SelectedIndex = crnt;
                }
                if (nStop.Equals("2") && this.nStop == 2)
                {
                    cmbStop.SelectedIndex = crnt;
                }
            }
        }

        private void btnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // With no port chosen (none present, or the stored one missing) nComPort keeps its
            // value; the other lists always open on a stored value from them.
            if (cmbComPort.SelectedItem != null)
            {
                // Same parse as on load, so "COM5" stores 5.
                nComPort = Convert.ToInt32(cmbComPort.SelectedItem.ToString().Substring(3));
            }
            nBaudRate = Convert.ToInt32(cmbBau.SelectedItem.ToString());
            // Any choice other than "7" gives 8.
            nBit = cmbBit.SelectedItem.ToString().Equals("7") ? 7 : 8;
            if(cmbPari.SelectedItem.ToString().Equals("無"))
            {
                nParity = 0;
            }
            else if(cmbPari.SelectedItem.ToString().Equals("偶数"))
            {
                nParity = 2;
            }
            else
            {
                // The remaining choice is odd parity.
                nParity = 1;
            }
            if(cmbStop.SelectedItem.ToString().Equals("1"))
            {
                nStop = 0;
            }
            else if(cmbStop.SelectedItem.ToString().Equals("1.5"))
            {
                nStop = 1;
            }
            else
            {
                // The remaining choice is two stop bits.
                nStop = 2;
            }
            this.Close();
        }
    }
}
