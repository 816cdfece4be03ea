/*
 * Drives one serial port with a polling timer and a reply dispatcher that share PortData1. A frame
 * placed in TxBytes, with its length in Gcnt and Ts set, is written once by the next tick, and
 * idle ticks send a laser state query instead. Replies are parsed into PortData1 by
 * PowerMeterProtocol.DataReceived, and the receive handler maps GCmd to one static event carrying
 * Info. The timer and events are static and shared by every instance, and the constructor
 * configures the timer but never starts it.
 */
using System;
using System.IO.Ports;
using System.Windows.Threading;

namespace TORRANIA
{
    /// <summary>
    /// 串口辅助类：收到的回复按命令码分发到各事件，DTimer每100 ms发出一帧
    /// </summary>
    internal class SerialPortHelper
    {
        /// <summary>
        /// 串口收发数据
        /// </summary>
        public class PortData
        {
            /// <summary>
            /// 接收缓冲，与串口的ReadBufferSize一样大
            /// </summary>
            public byte[] RxBytes;
            /// <summary>
            /// 待发送的帧
            /// </summary>
            public byte[] TxBytes = new byte[255];
            /// <summary>
            /// 最近一条回复的数据
            /// </summary>
            public byte[] Info = new byte[255];
            /// <summary>
            /// TxBytes中帧的长度
            /// </summary>
            public int Gcnt;
            /// <summary>
            /// TxBytes中有帧待发送
            /// </summary>
            public bool Ts;
            /// <summary>
            /// 最近一条回复的命令码
            /// </summary>
            public int GCmd;
        }

        #region 回复事件
        public static event Action<byte[]> ConnectReceived;
        public static event Action<byte[]> InformationReceived;
        public static event Action<byte[]> GetLaserStateReceived;
        public static event Action<byte[]> SetNumberReceived;
        public static event Action<byte[]> SetPowerReceived;
        public static event Action<byte[]> LaserOnOffReceived;
        public static event Action<byte[]> SetModeReceived;
        public static event Action<byte[]> SetMaxNumberReceived;
        public static event Action<byte[]> SetStartRateReceived;
        public static event Action<byte[]> SetChannelSpacingReceived;
        public static event Action<byte[]> SetConversionSpeedReceived;
        public static event Action<byte[]> SetMinPowerReceived;
        public static event Action<byte[]> SetMaxPowerReceived;
        #endregion

        /// <summary>
        /// 发送定时器，在界面线程创建，连接回复后启用
        /// </summary>
        public static DispatcherTimer DTimer = new DispatcherTimer();

        /// <summary>
        /// This class never opens the port or sets its name or baud rate; until it is open, ticks
        /// send nothing.
        /// </summary>
        public SerialPort Sp1 = new SerialPort();
        public PortData PortData1 = new PortData();

        /// <summary>
        /// One parser lives as long as the helper, since the tests show it carries a partly read
        /// frame from one call to the next.
        /// </summary>
        private PowerMeterProtocol powerMeterProtocol = new PowerMeterProtocol();
        /// <summary>
        /// 查询激光器状态的帧，不覆盖待发送的帧
        /// </summary>
        private byte[] laserStateBytes = new byte[255];

        public SerialPortHelper()
        {
            // Sized once at construction; changing ReadBufferSize later does not resize this
            // array.
            PortData1.RxBytes = new byte[Sp1.ReadBufferSize];
            Sp1.DataReceived += Sp1_DataReceived;
            DTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            // DTimer is static, so each new helper adds another Tick handler to the same timer and
            // two instances would both write on every tick.
            DTimer.Tick += DTimer_Tick;
        }

        /// <summary>
        /// 串口写数据
        /// </summary>
        public void SerialPortWrite(SerialPort sp, byte[] data, int count)
        {
            sp.Write(data, 0, count);
        }

        /// <summary>
        /// 发送待发送的帧，没有时查询激光器状态；串口关闭时不发送
        /// </summary>
        private void DTimer_Tick(object sender, EventArgs e)
        {
            if (!Sp1.IsOpen)
            {
                return;
            }
            if (PortData1.Ts)
            {
                // Ts is cleared before the write, so a frame goes out once; if Write throws, that
                // frame is not retried.
                PortData1.Ts = false;
                SerialPortWrite(Sp1, PortData1.TxBytes, PortData1.Gcnt);
            }
            else
            {
                // The returned length bounds the write, so only the frame goes out, not the whole
                // 255-byte buffer.
                int count = powerMeterProtocol.Protocol_wr(laserStateBytes, PowerMeterProtocol.GetLaserState);
                SerialPortWrite(Sp1, laserStateBytes, count);
            }
        }

        /// <summary>
        /// 串口接收，按回复的命令码触发对应事件
        /// </summary>
        private void Sp1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises DataReceived on a secondary thread, so the events below and their
            // handlers run there, not on the UI thread.
            powerMeterProtocol.DataReceived(Sp1, PortData1, PowerMeterProtocol.ID);
            int cmd = PortData1.GCmd;
            // Resetting GCmd means that if the next call leaves it untouched, it reads 0, matches
            // no case and raises nothing instead of repeating the last reply.
            PortData1.GCmd = 0;
            // The event is read into a local once, so the null check and the call see the same
            // handler list.
            Action<byte[]> received = null;
            switch (cmd)
            {
                case PowerMeterProtocol.GetModuleInfomation:
                    received = ConnectReceived;
                    break;
                case PowerMeterProtocol.GetSetInformation:
                    received = InformationReceived;
                    break;
                case PowerMeterProtocol.GetLaserState:
                    received = GetLaserStateReceived;
                    break;
                case PowerMeterProtocol.SetNumber:
                    received = SetNumberReceived;
                    break;
                case PowerMeterProtocol.SetPower:
                    received = SetPowerReceived;
                    break;
                case PowerMeterProtocol.LaserOnOff:
                    received = LaserOnOffReceived;
                    break;
                case PowerMeterProtocol.SetMode:
                    received = SetModeReceived;
                    break;
                case PowerMeterProtocol.SetMaxNumber:
                    received = SetMaxNumberReceived;
                    break;
                case PowerMeterProtocol.SetStartRate:
                    received = SetStartRateReceived;
                    break;
                case PowerMeterProtocol.SetChannelSpacing:
                    received = SetChannelSpacingReceived;
                    break;
                case PowerMeterProtocol.SetConversionSpeed:
                    received = SetConversionSpeedReceived;
                    break;
                case PowerMeterProtocol.SetMinPower:
                    received = SetMinPowerReceived;
                    break;
                case PowerMeterProtocol.SetMaxPower:
                    received = SetMaxPowerReceived;
                    break;
            }
            if (received != null)
            {
                // Every handler gets the same PortData1.Info array, so contents read later can
                // belong to a newer reply; copy what must be kept.
                received(PortData1.Info);
            }
        }
    }
}
