using System.IO.Ports;

namespace ConssP
{
    public class MySerialPort : SerialPort
    {
        public Window1 wnd1;

        public MySerialPort(Window1 wnd)
        {
            wnd1 = wnd;
        }
    }
}
