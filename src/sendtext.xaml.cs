/*
 * A window for editing byte-message templates and sending them over the main window's port. Its
 * list mirrors wnd1.sendText; new and edit show textBox1, where Enter commits through UpdateText
 * (which updates the shared list and rewrites the file) and Esc hides the editor. Send parses the
 * selected template into bytes, may append a checksum chosen in comboBCC, writes the bytes to
 * wnd1.m_Comm and logs them in 8-byte rows between a send marker and a receive marker while
 * holding wnd1.lockT.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;

namespace ConssP
{
    /// <summary>
    /// sendText.xaml の相互作用ロジック
    /// </summary>
    public partial class sendText : Window
    {
        /// <summary>
        /// Must be set before the window loads; OnLoad and every action read the shared list and
        /// port through it.
        /// </summary>
        public Window1 wnd1;
        /// <summary>
        /// -1 means a commit appends a new template; otherwise it is the index in wnd1.sendText to
        /// replace.
        /// </summary>
        private int EditIndex = -1;

        public sendText()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Folds one byte into a 16-bit checksum state. Only the low 8 bits of q reach d, so d is
        /// at most 0xFF, and the result is made of (crc &gt;&gt; 8) &amp; 0xFF, d &lt;&lt; 8 (at
        /// most 0xFF00), d &lt;&lt; 3 (at most 0x7F8) and (d &gt;&gt; 4) &amp; 0xFF, so it always
        /// fits in 16 bits.
        /// </summary>
        private uint addCRC(uint crc, byte c)
        {
            uint q = crc ^ ((uint)(c & 0xFF));
            uint t = q ^ ((q << 4) & 0xFF);

            uint d = (t & 0xF0) | (q & 0x0F);
            return ((crc >> 8) & 0xFF) ^ (d << 8) ^ (d << 3) ^ ((d >> 4) & 0xFF);
        }

        /// <summary>
        /// Starts from 0 and folds in bytes 0 to len-1 in order; len 0 gives 0.
        /// </summary>
        private uint makeCRC(byte[] dat, int len)
        {
            uint crc = 0;
            int n = 0;

            while ((--len >= 0))
            {
                crc = addCRC(crc, dat[n++]);
            }
            return (crc & 0xFFFF);
        }

        /// <summary>
        /// With nFlag equal to 'X' it returns the byte sum of msg[1..len-1] modulo 256, e.g. 41 42
        /// after a leading 02 gives 0x83. With any other value it XORs msg[nFlag..len-1]: for 02 41
        /// 42 a start of 0 gives 0x01 and a start of 1 gives 0x03.
        /// </summary>
        private byte makeBcc(byte[] msg, int len, int nFlag)
        {
            int n;
            byte bcc = 0;
            if (nFlag == 'X')
            {
                for (n = 1; n < len; n++)
                {
                    bcc += (byte)(msg[n] & 0xFF);
                    bcc &= 0xFF;
                }
            }
            else
            {
                for (n = nFlag; n < len; n++)
                {
                    bcc ^= (byte)(msg[n] & 0xFF);
                }
            }
            return bcc;
        }

        /// <summary>
        /// The combo entries are added in the index order that btnSend_Click's switch uses: 0 none,
        /// 1 XOR from the first byte, 2 XOR from the second byte, 3 additive sum, 4 two-byte CRC.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            Show送信テキスト();

            comboBCC.Items.Add("無し");
            comboBCC.Items.Add("XOR Top");
            comboBCC.Items.Add("XOR");
            comboBCC.Items.Add("Add");
            comboBCC.Items.Add("CRC");
            comboBCC.SelectedIndex = 0;
        }

        private void listBox2_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Parses the selected template. Text after the first ']' is taken (ss[1], so any later ']'
        /// ends it), or the whole line if there is none. It is split on commas and spaces. Traced
        /// for "[x] STX, 56, 'A 'B 1B, BCC": STX gives 02, 56 gives 0x56, 'A gives 0x41, 'B gives
        /// 0x42, 1B gives 0x1B, and BCC stops parsing with the checksum flag set. That makes 5
        /// bytes plus the checksum.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            Byte[] cWriteBuffer;
            String[] sData;
            int n;
            bool bBccFlag = false;
            int nLength;
            String[] ss;

            if (listBox2.SelectedIndex < 0)
            {
                return;
            }

            String sSelect = listBox2.SelectedItem.ToString();

            ss = sSelect.Split(']');

            if( ss.Length != 1 )
            {
                sSelect = ss[1];
            }

            sData = sSelect.Split(new Char[] { ',', ' ' });
            cWriteBuffer = new Byte[1024];
            nLength = 0;

            foreach (String sData1 in sData)
            {
                // Consecutive separators such as ", " produce empty tokens, which are skipped.
                if (sData1.Length == 0)
                {
                    continue;
                }

                String s = sData1.Trim();

                Int32 nData = 0;

                // An apostrophe token yields the code of its second character only ("'AB" gives
                // 'A'); a lone apostrophe leaves 0, which is sent as a zero byte.
                if (s.Substring(0, 1).Equals("'"))
                {
                    if (s.Length > 1)
                    {
                        nData = s[1];
                    }
                }
                else
                {
                    s = s.ToUpper();
                    if (s.Equals("END"))
                    {
                        break;
                    }
                    else if (s.Equals("BCC"))
                    {
                        bBccFlag = true;
                        break;
                    }
                    else if (s.Equals("STX"))
                    {
                        nData = 0x02;
                    }
                    else if (s.Equals("ETX"))
                    {
                        nData = 0x03;
                    }
                    else if (s.Equals("EOT"))
                    {
                        nData = 0x04;
                    }
                    else if (s.Equals("ACK"))
                    {
                        nData = 0x06;
                    }
                    else if (s.Equals("NAK"))
                    {
                        nData = 0x15;
                    }

                    // Mnemonics set a non-zero value first; everything else is parsed as hex, so
                    // "00" also reaches here and gives 0. A token that is not hex is logged and
                    // nothing is sent.
                    if (nData == 0)
                    {
                        try
                        {
                            nData = Convert.ToInt32(s, 16);
                        }
                        catch (System.Exception emsg) when (emsg is System.FormatException || emsg is System.OverflowException)
                        {
                            wnd1.AddListItemMethod("送信できません: " + s);
                            return;
                        }
                    }
                }

                // The byte cast keeps only the low 8 bits, so a hex token such as "1FF" is sent as
                // 0xFF.
                cWriteBuffer[nLength++] = (byte)nData;
            }
                if (bBccFlag)
                {
                    switch (comboBCC.SelectedIndex)
                    {
                        case 0:
                            break;
                        case 1:
                            // The index nLength++ is taken first, so makeBcc also reads the
                            // checksum's own slot; it is still zero, so the checksum covers only
                            // the data bytes. XOR Top starts at index 0, XOR at index 1 and skips
                            // the first byte.
                            cWriteBuffer[nLength++] = makeBcc(cWriteBuffer, nLength, 0);
                            break;
                        case 2:
                            cWriteBuffer[nLength++] = makeBcc(cWriteBuffer, nLength, 1);
                            break;
                        case 3:
                            cWriteBuffer[nLength++] = makeBcc(cWriteBuffer, nLength, 'X');
                            break;
                        case 4:
                            // The CRC covers only the data bytes and is appended high byte first,
                            // then low byte.
                            uint k = makeCRC(cWriteBuffer, nLength);

                            cWriteBuffer[nLength++] = (byte)((k >> 8) & 0xFF);
                            cWriteBuffer[nLength++] = (byte)((k) & 0xFF);

                            break;
                    }
                }
                // Only InvalidOperationException from Write is caught and logged; the bytes are
                // still echoed to the log below.
                try
                {
                wnd1.m_Comm.Write(cWriteBuffer, 0, nLength);
                }
                catch (System.InvalidOperationException emsg)
                {
                    wnd1.AddListItemMethod(emsg.ToString());
                }

                // Same hex/ASCII 8-byte row layout as the receive handler, e.g. 6 bytes give one
                // row, after which t is -2.
                int t = nLength;
                String sHex, sASC;
                sHex = "";
                sASC = "";

                for (n = 0; n < t; n++)
                {
                    sHex += String.Format("{0:X2} ", cWriteBuffer[n]);
                    if (cWriteBuffer[n] < 32 || cWriteBuffer[n] > 127)
                    {
                        sASC += ".";
                    }
                    else
                    {
                        sASC += (char)cWriteBuffer[n];
                    }
                }

                // Holding the shared lock keeps received rows from appearing between the send
                // marker, the data rows and the receive marker.
                lock (wnd1.lockT)
                {
                    if (t > 0)
                    {
                        String ss1 = "----送信------";
                        String ss2 = "----受信------";
                        DateTime dt = DateTime.Now;
                        String str = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3} ", dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
                            wnd1.Dispatcher.Invoke(DispatcherPriority.Normal, wnd1.delegateAddListItem, str + ss1);
                        int i;
                        String sMsg;
                        while (t > 0)
                        {
                            i = t;
                            if (i > 8)
                            {
                                i = 8;
                            }

                            sMsg = sASC.Substring(0, i);
                            dt = DateTime.Now;
                            str = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3} ", dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
                            sMsg += "        ";
                            sMsg = sMsg.Substring(0, 8);
                            wnd1.Dispatcher.Invoke(DispatcherPriority.Normal, wnd1.delegateAddListItem, str + sMsg + "|" + sHex.Substring(0, i * 3));

                            sASC = sASC.Substring(i);
                            sHex = sHex.Substring(i * 3);
                            t -= 8;
                        }

                        dt = DateTime.Now;
                        str = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3} ", dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
                        wnd1.Dispatcher.Invoke(DispatcherPriority.Normal, wnd1.delegateAddListItem, str + ss2);
                    }
                    // Returns focus to the main window after sending.
                    wnd1.Focus();
                }
        }

        private void OnDblClick_List(Object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Resets EditIndex so the next commit appends. An empty editor gets a hint and a sample
        /// template; otherwise the previous text is kept, trimmed.
        /// </summary>
        private void new_Click(Object sender, RoutedEventArgs e)
        {
            EditIndex = -1;
            textBox1.Visibility = Visibility.Visible;

            if (textBox1.Text.Length < 1)
            {
                MessageBox.Show("F1を押すと電文の作り方の説明が表示されます");
                textBox1.Text = "[電文名] STX, 56, 'A 'B 1B, BCC ";
            }
            else
            {
                textBox1.Text = textBox1.Text.Trim();
            }
            textBox1.Focus();

        }

        /// <summary>
        /// Rebuilds the list from wnd1.sendText after every change, so list indices match the
        /// shared list's indices, which edit and delete depend on.
        /// </summary>
        private void Show送信テキスト()
        {
            listBox2.Items.Clear();
            foreach (String line in wnd1.sendText)
            {
                listBox2.Items.Add(line);
            }
        }

        /// <summary>
        /// A text equal to any existing entry is rejected, including an entry opened for editing
        /// and committed unchanged, and the editor then stays open. Empty text does nothing.
        /// Otherwise it appends or replaces, hides the editor, refreshes the list and rewrites the
        /// file.
        /// </summary>
        private void UpdateText()
        {
            String c = textBox1.Text.Trim();

                for (int i = 0; i < listBox2.Items.Count; i++)
                {
                    if (listBox2.Items[i].Equals(c))
                    {
                        MessageBox.Show("同じテキストがあります");
                        return;
                    }
                }

            if (c.Length > 0)
            {
                if (EditIndex < 0)
                {
                    wnd1.sendText.Add(c);
                }
                else
                {
                    wnd1.sendText[EditIndex] = c;
                    EditIndex = -1;
                }

                textBox1.Visibility = Visibility.Hidden;
                Show送信テキスト();
                listBox2.Focus();
                wnd1.UpdateSendText();
            }
        }

        /// <summary>
        /// Sends focus back to the text box whenever this handler runs.
        /// </summary>
        private void textBox1_OnLeave(Object sender, System.Windows.RoutedEventArgs e)
        {
            textBox1.Focus();
        }

        /// <summary>
        /// Enter commits and Esc hides the editor without touching the list. Esc leaves EditIndex
        /// as it is, but both new_Click and edt_Click set it again before the editor reopens.
        /// </summary>
        private void textBox1_OnKeyDown(Object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                UpdateText();
                return;
            }

            if (e.Key == Key.Escape)
            {
                textBox1.Visibility = Visibility.Hidden;
                return;
            }

            if (e.Key == Key.F1)
            {
                MessageBox.Show("テキストの作り方\r\n" +
                    "電文名\r\n " +
                    @"[ ] このカッコ内は電文名です。電文名は送信内容に影響しません。"+"\r\n " +
                    "データ部\r\n" +
                    @"を続けて指定します。データは"",""(カンマ)または"" ""(空白)で区切ります。データはバイト単位で16進数2桁で指定します。" +
                    @"""'""" + "(アポストロフィ)に続けて英数字を指定すると該当する英数字がデータとなります。データの最後は"  + 
                    @" ""END"""+" または "+ @"""BCC"""+"です。ENDは電文にBCCを付けないことを示します。BCCは送信時に指定のBCCを付加することを示します。\r\n" +
                    "終了方法\r\n" +
                    "編集完了はEnter、取り消しはEscキーです。");
                return;
            }
        }

        private void textBox1_TextChanged(Object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Remembers which entry is being edited, so that UpdateText replaces that entry instead of
        /// appending.
        /// </summary>
        private void edt_Click(Object sender, RoutedEventArgs e)
        {
            if (listBox2.SelectedIndex < 0)
            {
                return;
            }
            String s = listBox2.SelectedItem.ToString();
            EditIndex = listBox2.SelectedIndex;

            textBox1.Visibility = Visibility.Visible;
            textBox1.Text = s.Trim();
            textBox1.Focus();
        }

        /// <summary>
        /// After confirmation, removes the entry at the same index from wnd1.sendText (valid
        /// because the list mirrors it), then refreshes the list and rewrites the file.
        /// </summary>
        private void del_Click(Object sender, RoutedEventArgs e)
        {
            if (listBox2.SelectedIndex < 0)
            {
                return;
            }

            String s = listBox2.SelectedItem.ToString();

            if ((MessageBox.Show(s, "このテキストを削除しますか", MessageBoxButton.YesNo, MessageBoxImage.Information))== MessageBoxResult.Yes)
            {
                wnd1.sendText.RemoveAt(listBox2.SelectedIndex);

                Show送信テキスト();
                listBox2.Focus();
                wnd1.UpdateSendText();
            }
        }
    }
}
