/*
 * Acts as the view model for a tunable laser source with one or more modules, reached over a
 * serial port. UI commands build request frames with PowerMeterProtocol.Protocol_wr into
 * spHelper.PortData1.TxBytes. Replies arrive through static SerialPortHelper events, whose
 * handlers fill the InfoData rows or set per-step OK flags. Connecting sends a module query and
 * waits 200 ms for SpHelper_ConnectReceived to set portState.IsLink; that handler also creates one
 * InfoData row per module, and later replies index those rows by position. Channel-plan settings
 * are sent on a worker thread as a send-then-check state machine driven by the OK flags. A 100 ms
 * DispatcherTimer refreshes the COM port list and loads a named set from Set.ini when the window's
 * combo box has flagged a change.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using System.Threading;

namespace TORRANIA
{
    class TunableLaserSource : NotificationObject
    {
        //串口辅助类
        private SerialPortHelper spHelper = new SerialPortHelper();
        /// <summary>
        /// Builds each outgoing frame. Every command writes its frame into
        /// spHelper.PortData1.TxBytes and stores the value Protocol_wr returns in Gcnt.
        /// </summary>
        private PowerMeterProtocol powerMeterProtocol = new PowerMeterProtocol();

        //获取串口列表
        private readonly PortState portState = new PortState();
        /// <summary>
        /// Runs DPort_Tick every 100 ms once InitPortTimer has set it up.
        /// </summary>
        private readonly DispatcherTimer dPort = new DispatcherTimer();

        //当前程序运行目录路径
        private string filePath = ".\\Set.ini";
        /// <summary>
        /// Held as the string "true" or "false" rather than a bool. It is set to "true" only when
        /// the connect reply reports more than one module.
        /// </summary>
        private string isEnabled = "false";
        /// <summary>
        /// Section names from Set.ini, filled once by InitSet. SelectedSet picks one of them by
        /// name.
        /// </summary>
        private ObservableCollection<string> defaultSet = new ObservableCollection<string>();
        /// <summary>
        /// Starts true, so a settings run sends channel byte 0x01 unless the CH2 option is chosen.
        /// </summary>
        private bool isCH1Checked = true;
        /// <summary>
        /// Static so that MainWindow's combo-box handler can raise it without a reference to this
        /// instance. DPort_Tick clears it and reloads the six setting boxes from the selected
        /// section.
        /// </summary>
        public static bool isSetSelectedChange = false;

        #region 命令定义

        /// <summary>
        /// Each command is assigned once in InitCommand to the matching ...Cmd method below.
        /// </summary>
        public ICommand Connect { get; set; }
        public ICommand SetParameter { get; set; }
        public ICommand SetCH1Number { get; set; }
        public ICommand SetCH1Dbm { get; set; }
        public ICommand SetCH2Number { get; set; }
        public ICommand SetCH2Dbm { get; set; }
        public ICommand CH1LaserOnOff { get; set; }
        public ICommand CH2LaserOnOff { get; set; }
        public ICommand CH1SetMode { get; set; }
        public ICommand CH2SetMode { get; set; }

        #endregion

        #region 成员变量

        private ObservableCollection<string> com = new ObservableCollection<string>();
        /// <summary>
        /// Filled and refreshed by DPort_Tick. The setter raises no change notification, so
        /// bindings follow the same collection instance through its own Add and Clear
        /// notifications.
        /// </summary>
        public ObservableCollection<string> COM
        {
            get { return com; }
            set { com = value; }
        }

        private string selectedCOM;
        /// <summary>
        /// Used as the port name when ConnectCmd opens a closed port.
        /// </summary>
        public string SelectedCOM
        {
            get { return selectedCOM; }
            set
            {
                selectedCOM = value;
                this.RaisePropertyChanged("SelectedCOM");
            }
        }

        private string connectBtnContent;
        /// <summary>
        /// Shows "连接" while disconnected and "断开" once the connect reply has arrived.
        /// </summary>
        public string ConnectBtnContent
        {
            get { return connectBtnContent; }
            set
            {
                connectBtnContent = value;
                this.RaisePropertyChanged("ConnectBtnContent");
            }
        }

        private ObservableCollection<InfoDataModel> infoData = new ObservableCollection<InfoDataModel>();
        /// <summary>
        /// Holds one row per module, indexed by module position. Reply handlers write row i from
        /// record i of each reply, so a row must exist for every index below moduleAmount before
        /// those replies come in.
        /// </summary>
        public ObservableCollection<InfoDataModel> InfoData
        {
            get { return infoData; }
            set
            {
                infoData = value;
                this.RaisePropertyChanged("InfoData");
            }
        }

        /// <summary>
        /// Read once at the start of each settings run to pick the channel byte. Changing it during
        /// a run has no effect until the next run.
        /// </summary>
        public bool IsCH1Checked
        {
            get { return isCH1Checked; }
            set
            {
                isCH1Checked = value;
                this.RaisePropertyChanged("IsCH1Checked");
            }
        }

        private string maxNumberText;
        /// <summary>
        /// The six setting boxes hold raw text. RunSetParameter validates and converts it,
        /// DPort_Tick fills it from Set.ini, and ClearTextbox sets it to null on disconnect.
        /// </summary>
        public string MaxNumberText
        {
            get { return maxNumberText; }
            set
            {
                maxNumberText = value;
                this.RaisePropertyChanged("MaxNumberText");
            }
        }

        private string startRateText;
        public string StartRateText
        {
            get { return startRateText; }
            set
            {
                startRateText = value;
                this.RaisePropertyChanged("StartRateText");
            }
        }

        private string channelSpacingText;
        public string ChannelSpacingText
        {
            get { return channelSpacingText; }
            set
            {
                channelSpacingText = value;
                this.RaisePropertyChanged("ChannelSpacingText");
            }
        }

        private string conversionSpeedText;
        public string ConversionSpeedText
        {
            get { return conversionSpeedText; }
            set
            {
                conversionSpeedText = value;
                this.RaisePropertyChanged("ConversionSpeedText");
            }
        }

        private string minPowerText;
        public string MinPowerText
        {
            get { return minPowerText; }
            set
            {
                minPowerText = value;
                this.RaisePropertyChanged("MinPowerText");
            }
        }

        private string maxPowerText;
        public string MaxPowerText
        {
            get { return maxPowerText; }
            set
            {
                maxPowerText = value;
                this.RaisePropertyChanged("MaxPowerText");
            }
        }

        public string IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        private string cH1Number;
        /// <summary>
        /// Converted with Convert.ToByte by SetCH1NumberCmd, so it must be a whole number from 0 to
        /// 255.
        /// </summary>
        public string CH1Number
        {
            get { return cH1Number; }
            set
            {
                cH1Number = value;
                RaisePropertyChanged("CH1Number");
            }
        }

        private string cH1Dbm;
        /// <summary>
        /// Converted by SetCH1DbmCmd to hundredths of a dBm in a 16-bit signed value.
        /// </summary>
        public string CH1Dbm
        {
            get { return cH1Dbm; }
            set
            {
                cH1Dbm = value;
                RaisePropertyChanged("CH1Dbm");
            }
        }

        private string cH2Number;
        public string CH2Number
        {
            get { return cH2Number; }
            set
            {
                cH2Number = value;
                RaisePropertyChanged("CH2Number");
            }
        }

        private string cH2Dbm;
        public string CH2Dbm
        {
            get { return cH2Dbm; }
            set
            {
                cH2Dbm = value;
                RaisePropertyChanged("CH2Dbm");
            }
        }

        public ObservableCollection<string> DefaultSet
        {
            get { return defaultSet; }
            set
            {
                defaultSet = value;
                RaisePropertyChanged("DefaultSet");
            }
        }

        private string selectedSet;
        /// <summary>
        /// Names the Set.ini section that DPort_Tick reads after a selection change.
        /// </summary>
        public string SelectedSet
        {
            get { return selectedSet; }
            set
            {
                selectedSet = value;
                RaisePropertyChanged("SelectedSet");
            }
        }
        #endregion

        /// <summary>
        /// Hooks every reply handler onto the static SerialPortHelper events. It then starts the
        /// port timer, builds the commands, loads the set names and sets the button text.
        /// </summary>
        public TunableLaserSource()
        {
            SerialPortHelper.ConnectReceived += SpHelper_ConnectReceived;
            SerialPortHelper.InformationReceived += SpHelper_InformationReceived;
            SerialPortHelper.GetLaserStateReceived += SpHelper_GetLaserStateReceived;
            SerialPortHelper.SetNumberReceived += SpHelper_SetNumberReceived;
            SerialPortHelper.SetPowerReceived += SpHelper_SetPowerReceived;
            SerialPortHelper.LaserOnOffReceived += SpHelper_LaserOnOffReceived;
            SerialPortHelper.SetModeReceived += SpHelper_SetModeReceived;
            SerialPortHelper.SetMaxNumberReceived += SpHelper_SetMaxNumberReceived;
            SerialPortHelper.SetStartRateReceived += SpHelper_SetStartRateReceived;
            SerialPortHelper.SetChannelSpacingReceived += SpHelper_SetChannelSpacingReceived;
            SerialPortHelper.SetConversionSpeedReceived += SpHelper_SetConversionSpeedReceived;
            SerialPortHelper.SetMinPowerReceived += SpHelper_SetMinPowerReceived;
            SerialPortHelper.SetMaxPowerReceived += SpHelper_SetMaxPowerReceived;

            InfoData = new ObservableCollection<InfoDataModel>();

            InitPortTimer();
            InitCommand();
            InitSet();
            ConnectBtnContent = "连接";
        }

        /// <summary>
        /// 显示消息框
        /// </summary>
        /// <param name="msgText"></param>

        private void MessageShow(string msgText)
        {
            // Blocks the calling thread until the user closes the box. RunSetParameter calls this
            // from its worker thread, so a settings run pauses at each message too.
            System.Windows.MessageBox.Show(msgText, "TORRANIA - Tunable Laser Source", MessageBoxButton.OK);
        }

        #region 回复接口
        /// <summary>
        /// 连接接口回复
        /// </summary>
        private void SpHelper_ConnectReceived(byte[] data)
        {
            // ConnectCmd checks this flag after its 200 ms wait. If this handler runs after that
            // check, the port has already been closed.
            portState.IsLink = true;
            ConnectBtnContent = "断开";

            // Byte 0 is the module count. It bounds every per-module loop in the reply handlers.
            moduleAmount = data[0];
            if (moduleAmount > 1)
            {
                IsEnabled = "true";
            }
            // Module records are 4 bytes apart: module 0's versions sit in bytes 3 and 4, and
            // module 1's in bytes 7 and 8.
            for (int i = 0; i < moduleAmount; i++)
            {
                // The version byte's hex digits are read as a decimal number. For example, 0x12
                // gives "12", then 12. A byte with a hex digit above 9, such as 0x1A, makes
                // Convert.ToInt32 throw FormatException.
                string strSoftVer = data[3 + i * 4].ToString("X2");
                string strHardVer = data[4 + i * 4].ToString("X2");

                int iSoftVer = Convert.ToInt32(strSoftVer);
                int iHardVer = Convert.ToInt32(strHardVer);

                // The tens digit and the ones digit go on either side of the point, so 12 is shown
                // as "1.2".
                string softInt = (iSoftVer / 10).ToString();
                string softFloat = (iSoftVer % 10).ToString();
                string softFW = softInt + '.' + softFloat;

                string hardInt = (iHardVer / 10).ToString();
                string hardFloat = (iHardVer % 10).ToString();
                string hardFW = hardInt + '.' + hardFloat;

                InfoDataModel _infoData = new InfoDataModel()
                {
                    ModuleID = i.ToString(),
                    SoftVer = softFW,
                    HardVer = hardFW
                };
                // Dispatcher.Invoke runs the add on the application's UI thread, which owns the
                // bound collection.
                Application.Current.Dispatcher.Invoke(new Action(() => { InfoData.Add(_infoData); }), null);
            }
            // Turns on SerialPortHelper's shared DTimer once the link is up.
            SerialPortHelper.DTimer.IsEnabled = true;

            // Sends the same GetSetInformation read as step 12 of RunSetParameter, so the new rows
            // get their channel-plan columns from SpHelper_InformationReceived.
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.GetSetInformation);
            spHelper.PortData1.Ts = true;
        }

        /// <summary>
        /// 读取设置信息
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_InformationReceived(byte[] data)
        {
            // getSetInfoOK is the flag that step 13 of RunSetParameter waits for. Outside a
            // settings run, this reply only refreshes the rows.
            if (isRunSetParameterThread)
            {
                getSetInfoOK = true;
            }
            // Each module has a 13-byte record. Byte 0 is the Number value, bytes 1–4 the start
            // rate in 1/1000 THz, bytes 5–6 the spacing in GHz and bytes 7–8 the speed in ms.
            // Bytes 9–10 and 11–12 are the min and max power in hundredths of a dBm. BitConverter
            // reads multi-byte values in host byte order. For example, 193100 shows as "193.1THz"
            // and 1250 as "12.5dBm".
            for (int i = 0; i < moduleAmount; i++)
            {
                InfoData[i].Number = data[0 + i * 13].ToString();
                InfoData[i].StartRate = ((float)BitConverter.ToUInt32(data, 1 + i * 13) / 1000).ToString() + "THz";
                InfoData[i].ChannelSpacing = BitConverter.ToUInt16(data, 5 + i * 13).ToString() + "GHz";
                InfoData[i].ConvertionSpeed = BitConverter.ToUInt16(data, 7 + i * 13).ToString() + "ms";
                InfoData[i].MinPower = ((float)BitConverter.ToUInt16(data, 9 + i * 13) / 100 ).ToString() + "dBm";
                InfoData[i].MaxPower = ((float)BitConverter.ToUInt16(data, 11 + i * 13) / 100).ToString() + "dBm";
            }
        }

        /// <summary>
        /// 查询激光器状态回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_GetLaserStateReceived(byte[] data)
        {
            // Each module has a 10-byte record. Byte 0 is the laser state: 0 shows "关闭" and any
            // other value "开启". Byte 1 is the laser number and bytes 2–5 the wavelength in
            // hundredths of a nm. Bytes 6–7 are the power and bytes 8–9 the temperature, both in
            // hundredths. For example, 155052 shows as "1550.52nm".
            for (int i = 0; i < moduleAmount; i++)
            {
                if (data[0 + i * 10] == 0)
                {
                    InfoData[i].LaserState = "关闭";
                }
                else
                {
                    InfoData[i].LaserState = "开启";
                }
                InfoData[i].LaserNumber = data[1 + i * 10].ToString();
                InfoData[i].Wavelength = ((float)BitConverter.ToUInt32(data, 2 + i * 10) / 100).ToString() + "nm";
                InfoData[i].Dbm = ((float)BitConverter.ToUInt16(data, 6 + i * 10) / 100).ToString() + "dbm";
                InfoData[i].Temperature = ((float)BitConverter.ToUInt16(data, 8 + i * 10) / 100).ToString() + "℃";
            }
        }

        /// <summary>
        /// 通道设置回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_SetNumberReceived(byte[] data)
        {
            // Any reply to a set-number request is reported as success; its payload is not read.
            MessageShow("通道设置成功");
        }

        /// <summary>
        /// 功率设置回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_SetPowerReceived(byte[] data)
        {
            MessageShow("功率设置成功");
        }

        /// <summary>
        /// 开关激光器回复接口
        /// </summary>
        private void SpHelper_LaserOnOffReceived(byte[] data)
        {

        }

        /// <summary>
        /// 设置模式回复接口
        /// </summary>
        private void SpHelper_SetModeReceived(byte[] data)
        { 
            
        }
        /// <summary>
        /// 设置Max Number回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_SetMaxNumberReceived(byte[] data)
        {
            // Step 1 of RunSetParameter polls this flag. It stays true until the run finishes or
            // aborts and clears it.
            setMaxNumberOK = true;
        }

        /// <summary>
        /// 设置Start Rate回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_SetStartRateReceived(byte[] data)
        {
            // Polled by step 3 of RunSetParameter.
            setStartRateOK = true;
        }

        /// <summary>
        /// 设置Channel Spacing回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_SetChannelSpacingReceived(byte[] data)
        {
            // Polled by step 5 of RunSetParameter.
            setChannelSpacingOK = true;
        }

        /// <summary>
        /// 设置Conversion Speed回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_SetConversionSpeedReceived(byte[] data)
        {
            // Polled by step 7 of RunSetParameter.
            setConversionSpeedOK = true;
        }

        /// <summary>
        /// 设置Min Power回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_SetMinPowerReceived(byte[] data)
        {
            // Polled by step 9 of RunSetParameter.
            setMinPowerOK = true;
        }

        /// <summary>
        /// 设置Max Power回复接口
        /// </summary>
        /// <param name="data"></param>
        private void SpHelper_SetMaxPowerReceived(byte[] data)
        {
            // Polled by step 11 of RunSetParameter.
            setMaxPowerOK = true;
        }


        #endregion

        void InitPortTimer()
        {
            // A DispatcherTimer ticks on the dispatcher thread that created it, so DPort_Tick can
            // set bound properties and collections directly.
            dPort.IsEnabled = true;
            dPort.Interval = new TimeSpan(0, 0, 0, 0, 100);
            dPort.Tick += DPort_Tick;
        }

        /// <summary>
        /// 获取当前可用COM端口
        /// </summary>
        private void DPort_Tick(object sender, EventArgs e)
        {
            // Loads the set only once per flagged change, because the flag is cleared before the
            // reads.
            if (isSetSelectedChange)
            {
                isSetSelectedChange = false;
                // 读取设置
                MaxNumberText = IniFileHelper.IniGetStringValue(filePath, SelectedSet, "ChannelSum", null);
                StartRateText = IniFileHelper.IniGetStringValue(filePath, SelectedSet, "FrequencyRange", null);
                ChannelSpacingText = IniFileHelper.IniGetStringValue(filePath, SelectedSet, "Interval", null);
                ConversionSpeedText = IniFileHelper.IniGetStringValue(filePath, SelectedSet, "ConversionSpeed", null);
                MinPowerText = IniFileHelper.IniGetStringValue(filePath, SelectedSet, "MinPower", null);
                MaxPowerText = IniFileHelper.IniGetStringValue(filePath, SelectedSet, "MaxPower", null);
            }
            string[] tempArray = SerialPort.GetPortNames();
            // The list is rebuilt only when the number of ports changes. A same-length list with
            // different names leaves COM as it was.
            if (COM.Count != tempArray.Length)
            {
                COM.Clear();
                if (tempArray != null)
                {
                    for (int i = 0; i < tempArray.Length; i++)
                    {
                        COM.Add(tempArray[i]);
                    }
                }
            }
        }

        /// <summary>
        /// 创建命令
        /// </summary>
        private void InitCommand()
        {
            // Binds each ICommand to its handler. None of the handlers uses its object parameter.
            Connect = new DelegateCommand(ConnectCmd);
            SetParameter = new DelegateCommand(SetParameterCmd);
            SetCH1Number = new DelegateCommand(SetCH1NumberCmd);
            SetCH1Dbm = new DelegateCommand(SetCH1DbmCmd);
            SetCH2Number = new DelegateCommand(SetCH2NumberCmd);
            SetCH2Dbm = new DelegateCommand(SetCH2DbmCmd);
            CH1LaserOnOff = new DelegateCommand(CH1LaserOnOffCmd);
            CH2LaserOnOff = new DelegateCommand(CH2LaserOnOffCmd);
            CH1SetMode = new DelegateCommand(CH1SetModeCmd);
            CH2SetMode = new DelegateCommand(CH2SetModeCmd);
        }

        /// <summary>
        /// 初始化默认Set
        /// </summary>
        private void InitSet()
        {
            try
            {
                // Every section name in Set.ini becomes one entry of DefaultSet. Any exception is
                // shown in a message box, and the list keeps whatever was added before it.
                string[] setList = IniFileHelper.IniGetAllSectionNames(filePath);
                for (int i = 0; i < setList.Length; i++)
                {
                    DefaultSet.Add(setList[i]);
                }
            }
            catch (Exception exception)
            {
                MessageShow(exception.Message);
            }
        }

        #region 命令响应
        /**************************************************************** 
        *连接按钮
        ****************************************************************/
        private void ConnectCmd(object obj)
        {
            // The disconnect path clears the rows, closes the port and empties the setting boxes.
            // It then marks the link down, so the next press connects again.
            if (portState.IsLink)//断开
            {
                //清除显示内容
                InfoData.Clear();
                spHelper.Sp1.Close();

                // With the boxes set to null, a settings run started now fails validation until a
                // set is loaded or values are typed.
                ClearTextbox();
                /*****清空设置文本框******/
                portState.IsLink = false;
                ConnectBtnContent = "连接";
            } 
            else//连接
            {
                // PortName can only be set while the port is closed. A null or invalid selection
                // throws here, and the connect is abandoned.
                if (!spHelper.Sp1.IsOpen)
                {
                    try
                    {
                        spHelper.Sp1.PortName = SelectedCOM;
                    }
                    catch (Exception exception)
                    {
                        MessageShow(exception.Message);
                        return;
                    }
                }
                
                try
                { 
                    // Open throws if the port is missing or already in use. In that case the
                    // message is shown and nothing is sent.
                    spHelper.Sp1.Open();

                    // Unlike the other commands, this frame is written at once with
                    // SerialPortWrite instead of by setting Ts.
                    spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.GetModuleInfomation);
                    spHelper.SerialPortWrite(spHelper.Sp1, spHelper.PortData1.TxBytes, spHelper.PortData1.Gcnt);
                    // Blocks the UI thread for 200 ms so SpHelper_ConnectReceived can set IsLink.
                    // If no reply has set it by then, the port is closed and the connect is
                    // dropped.
                    Thread.Sleep(200);
                    if (!portState.IsLink)
                    {
                        // Closing the port lets the next press set PortName again, since that
                        // happens only while Sp1 is closed.
                        spHelper.Sp1.Close();
                        return;
                    }
                }
                catch (Exception exception)
                {
                    MessageShow(exception.Message);
                }
            }

        }
        /// <summary>
        /// 清除设置文本框
        /// </summary>
        private void ClearTextbox()
        {
            //清除设置框
            ChannelSpacingText = null;
            ConversionSpeedText = null;
            MaxNumberText = null;
            MaxPowerText = null;
            MinPowerText = null;
            StartRateText = null;
        }

        /// <summary>
        /// 设置命令
        /// </summary>
        private void SetParameterCmd(object obj)
        {
            // A new thread is made only when none exists or the previous one has finished. A
            // Thread object cannot be restarted, so a stopped one is replaced.
            if (setParameter == null ||
                setParameter.ThreadState == ThreadState.Unstarted ||
                setParameter.ThreadState == ThreadState.Stopped ||
                setParameter.ThreadState == ThreadState.Aborted)
            {
                setParameter = new Thread(RunSetParameter);
            }
            // Only a freshly made, unstarted thread passes this check, so pressing the button
            // while a run is in progress does nothing.
            if (setParameter == null ||
                setParameter.ThreadState == ThreadState.Unstarted ||
                setParameter.ThreadState == ThreadState.Stopped ||
                setParameter.ThreadState == ThreadState.Aborted)
            {
                // The flag is set before Start so the worker's while loop runs from its first
                // pass.
                isRunSetParameterThread = true;
                setParameter.Start();
            }
        }

        /// <summary>
        /// 设置CH1的波道
        /// </summary>
        /// <param name="obj"></param>
        private void SetCH1NumberCmd(object obj)
        {
            // The payload is two bytes: the channel (1) and the number. Text that is not a number
            // throws FormatException, and a value outside 0–255 makes Convert.ToByte throw
            // OverflowException.
            byte[] TXDATA = new byte[2];
            TXDATA[0] = 0x01;//波道
            TXDATA[1] = Convert.ToByte(CH1Number);//波道值
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetNumber,TXDATA,2, PowerMeterProtocol.ID);
            // Like every command here apart from the connect query, it fills TxBytes, stores
            // Protocol_wr's result in Gcnt and sets Ts instead of writing to the port itself.
            spHelper.PortData1.Ts = true;
        }

        /// <summary>
        /// 设置CH1的功率
        /// </summary>
        /// <param name="obj"></param>
        private void SetCH1DbmCmd(object obj)
        {
            // The payload is four bytes: the channel, a zero byte, then the power in hundredths of
            // a dBm as a 16-bit value in host byte order. For example, "5.5" becomes 550.
            byte[] TXDATA = new byte[4];
            TXDATA[0] = 0x01;//波道

            // Convert.ToInt16 rounds the scaled value to the nearest integer. It throws
            // OverflowException outside −32768 to 32767, which is beyond about ±327 dBm.
            byte[] TXDATAPower = BitConverter.GetBytes(Convert.ToInt16(Convert.ToSingle(CH1Dbm) * 100));
            Array.Copy(TXDATAPower, 0, TXDATA, 2, 2);
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetPower, TXDATA, 4, PowerMeterProtocol.ID);
            spHelper.PortData1.Ts = true;
        }

        /// <summary>
        /// 设置CH2的波道
        /// </summary>
        /// <param name="obj"></param>
        private void SetCH2NumberCmd(object obj)
        {
            // Same layout as SetCH1NumberCmd, with channel byte 2.
            byte[] TXDATA = new byte[2];
            TXDATA[0] = 0x02;//波道
            TXDATA[1] = Convert.ToByte(CH2Number);//波道值
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetNumber, TXDATA, 2, PowerMeterProtocol.ID);
            spHelper.PortData1.Ts = true;
        }

        /// <summary>
        /// 设置CH2的功率
        /// </summary>
        /// <param name="obj"></param>
        private void SetCH2DbmCmd(object obj)
        {
            // Same layout as SetCH1DbmCmd, with channel byte 2.
            byte[] TXDATA = new byte[4];
            TXDATA[0] = 0x02;//波道

            byte[] TXDATAPower = BitConverter.GetBytes(Convert.ToInt16(Convert.ToSingle(CH2Dbm) * 100));
            Array.Copy(TXDATAPower, 0, TXDATA, 2, 2);
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetPower, TXDATA, 4, PowerMeterProtocol.ID);
            spHelper.PortData1.Ts = true;
        }

        /// <summary>
        /// 激光器开关命令
        /// </summary>
        /// <param name="obj"></param>
        private void CH1LaserOnOffCmd(object obj)
        {
            byte[] TXDATA = new byte[2];
            TXDATA[0] = 0x01;//波道
            // Toggles from the last reported state. "开启" sends off; anything else, including a row
            // with no state yet or no row while disconnected, sends on.
            if (InfoData.Count > 0 && InfoData[0].LaserState == "开启")
            {
                TXDATA[1] = 0;//关闭
            }
            else
            {
                TXDATA[1] = 1;//开启
            }
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.LaserOnOff, TXDATA, 2, PowerMeterProtocol.ID);
            spHelper.PortData1.Ts = true;
        }
        /// <summary>
        /// Ch2激光器开关命令
        /// </summary>
        /// <param name="obj"></param>
        private void CH2LaserOnOffCmd(object obj)
        {
            byte[] TXDATA = new byte[2];
            TXDATA[0] = 0x02;//波道
            // Uses row 1 when two or more rows exist, and row 0 otherwise. With no rows, it sends
            // on, the same as for CH1.
            if (InfoData.Count > 0 && InfoData[InfoData.Count > 1 ? 1 : 0].LaserState == "开启")
            {
                TXDATA[1] = 0;//关闭
            }
            else
            {
                TXDATA[1] = 1;//开启
            }
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.LaserOnOff, TXDATA, 2, PowerMeterProtocol.ID);
            spHelper.PortData1.Ts = true;
        }
        /// <summary>
        /// CH1模式设置
        /// </summary>
        /// <param name="obj"></param>
        private bool CH1Mode;
        /// <summary>
        /// Toggles a local flag rather than reading the device. CH1Mode starts false, so the first
        /// press sends 1 (调谐模式) and the next sends 0. The reply does not change the flag.
        /// </summary>
        private void CH1SetModeCmd(object obj)
        {
            byte[] TXDATA = new byte[2];
            TXDATA[0] = 0x01;//波道
            if (CH1Mode == true)
            {
                TXDATA[1] = 0;//普通模式
                CH1Mode = false;
            }
            else
            {
                TXDATA[1] = 1;//调谐模式
                CH1Mode = true;
            }
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetMode, TXDATA, 2, PowerMeterProtocol.ID);
            spHelper.PortData1.Ts = true;
        }
        /// <summary>
        /// CH2模式设置
        /// </summary>
        /// <param name="obj"></param>
        private bool CH2Mode;
        /// <summary>
        /// Same toggle as CH1SetModeCmd, with its own CH2Mode flag and channel byte 2.
        /// </summary>
        private void CH2SetModeCmd(object obj)
        {
            byte[] TXDATA = new byte[2];
            TXDATA[0] = 0x02;//波道
            if (CH2Mode == true)
            {
                TXDATA[1] = 0;//普通模式
                CH2Mode = false;
            }
            else
            {
                TXDATA[1] = 1;//调谐模式
                CH2Mode = true;
            }
            spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetMode, TXDATA, 2, PowerMeterProtocol.ID);
            spHelper.PortData1.Ts = true;
        }
        #endregion

        /// <summary>
        /// 设置参数线程
        /// </summary>
        private Thread setParameter;
        /// <summary>
        /// 设置参数线程运行控制
        /// </summary>
        private bool isRunSetParameterThread;
        /// <summary>
        /// 设置步骤
        /// </summary>
        private int step;
        /// <summary>
        /// 设置信息回复
        /// </summary>
        private bool getSetInfoOK;
        /// <summary>
        ///  MaxNumber_OK
        /// </summary>
        private bool setMaxNumberOK;
        /// <summary>
        /// StartRate_OK;
        /// </summary>
        private bool setStartRateOK;
        /// <summary>
        /// ChannelSpacing_OK;
        /// </summary>
        private bool setChannelSpacingOK;
        /// <summary>
        /// ConversionSpeed_OK;
        /// </summary>
        private bool setConversionSpeedOK;
        /// <summary>
        /// MinPower_OK;
        /// </summary>
        private bool setMinPowerOK;
        /// <summary>
        /// MaxPower_OK;
        /// </summary>
        private bool setMaxPowerOK;

        /// <summary>
        /// 设置参数线程
        /// </summary>
        private void RunSetParameter()
        {
            // Cleared on entry so that step 13 passes only after a settings reply arrives during
            // this run.
            getSetInfoOK = false;

            //发送数据数据
            byte[] TXDATA = new byte[255];
            
            //重发标识
            int rwFail = 0;

            //读取选择的CH为数据首位
            if (IsCH1Checked)
            {
                // The channel byte is fixed for the whole run. Every request in the run reuses
                // this buffer with TXDATA[0] as the channel.
                TXDATA[0] = 0x01;
            }
            else
            {
                TXDATA[0] = 0x02;
            }
            //循环扫描
            while (isRunSetParameterThread)
            {
                //参数检测
                if (MaxNumberText == null ||
                    StartRateText == null ||
                    ChannelSpacingText == null ||
                    ConversionSpeedText == null ||
                    MinPowerText == null ||
                    MaxPowerText == null ||
                    Convert.ToInt32(MaxNumberText) > 100 ||
                    Convert.ToInt32(MaxNumberText) < 0 ||
                    Convert.ToSingle(MinPowerText) > 20 ||
                     Convert.ToSingle(MinPowerText) < 0 ||
                    Convert.ToSingle(MaxPowerText) > 20 ||
                     Convert.ToSingle(MaxPowerText) < 0)
                {
                    // Checked on every pass. The channel count must be a whole number 0–100 and
                    // both powers numbers 0–20, such as "12.5". Text that is not a number makes
                    // Convert throw FormatException. The loop is left at once, so nothing is sent.
                    MessageShow("设置内容错误，请检查输入!");
                    // Clearing the flag ends the loop and stops SpHelper_InformationReceived from
                    // setting getSetInfoOK. The reset after the loop clears step and the flags for
                    // the next run.
                    isRunSetParameterThread = false;
                    break;
                }
                //读写异常判断
                if (rwFail > 5)
                {
                    // rwFail counts consecutive failed checks and resets on each success, so the
                    // run aborts on the sixth missed reply for the same step.
                    MessageShow("WriteFail!");
                    isRunSetParameterThread = false;
                    break;
                }

                // Even steps send a request and advance. Odd steps check the matching OK flag
                // after the 100 ms loop sleep, then either advance or step back to resend. For
                // example, step 0 sends the max number; if step 1 finds setMaxNumberOK false,
                // rwFail becomes 1 and step 0 sends again.
                switch (step)
                {
                    case 0:
                        /*************设置最大波道数*************/
                        TXDATA[1] = Convert.ToByte(MaxNumberText);//波道值
                        // The payload is [channel, max number], 2 bytes. Validation above limits
                        // the number to 0–100.
                        spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetMaxNumber, TXDATA, 2, PowerMeterProtocol.ID);
                        spHelper.PortData1.Ts = true;
                        step++;
                        break;
                    case 1:
                        if (setMaxNumberOK)
                        {
                            rwFail = 0;
                            step++;
                        }
                        else
                        {
                            rwFail++;
                            step--;
                        }
                        break;

                    case 2:
                        /***********设置起始频率*************/
                        int tempRate = Convert.ToInt32(Convert.ToSingle(StartRateText) * 1000);
                        // The start rate is sent in 1/1000 units, the inverse of the division by
                        // 1000 in SpHelper_InformationReceived. For example, "193.1" becomes
                        // 193100, written as 4 bytes at TXDATA[1..4] for a 5-byte payload.
                        byte[] TXDATARate = BitConverter.GetBytes(tempRate);
                        Array.Copy(TXDATARate, 0, TXDATA, 1, 4);
                        spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetStartRate, TXDATA, 5, PowerMeterProtocol.ID);
                        spHelper.PortData1.Ts = true;
                        step++;
                        break;
                    case 3:
                        if (setStartRateOK)
                        {
                            rwFail = 0;
                            step++;
                        }
                        else
                        {
                            rwFail++;
                            step--;
                        }
                        break;
                    case 4:
                        /***********设置波道间隔*************/
                        byte[] TXDATASpacing = BitConverter.GetBytes(Convert.ToInt16(ChannelSpacingText));
                        // The spacing must be a whole number for Convert.ToInt16. It goes in
                        // TXDATA[2..3] of a 4-byte payload.
                        Array.Copy(TXDATASpacing, 0, TXDATA, 2, 2);
                        spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetChannelSpacing, TXDATA, 4, PowerMeterProtocol.ID);
                        spHelper.PortData1.Ts = true;
                        step++;
                        break;
                    case 5:
                        if (setChannelSpacingOK)
                        {
                            rwFail = 0;
                            step++;
                        }
                        else
                        {
                            rwFail++;
                            step--;
                        }
                        break;
                    case 6:
                        /***********设置调谐速度*************/
                        byte[] TXDATASpeed = BitConverter.GetBytes(Convert.ToInt16(ConversionSpeedText));
                        // Same 4-byte layout as the spacing request, carrying the speed as a
                        // 16-bit whole number.
                        Array.Copy(TXDATASpeed, 0, TXDATA, 2, 2);
                        spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetConversionSpeed, TXDATA, 4, PowerMeterProtocol.ID);
                        spHelper.PortData1.Ts = true;
                        step++;
                        break;
                    case 7:
                        if (setConversionSpeedOK)
                        {
                            rwFail = 0;
                            step++;
                        }
                        else
                        {
                            rwFail++;
                            step--;
                        }
                        break;
                    case 8:
                        /***********设置最小功率*************/
                        byte[] TXDATAMinPwr = BitConverter.GetBytes(Convert.ToInt16(Convert.ToSingle(MinPowerText) * 100));
                        // Power is sent in hundredths of a dBm, so "12.5" becomes 1250. This is
                        // the inverse of the division by 100 in SpHelper_InformationReceived.
                        Array.Copy(TXDATAMinPwr, 0, TXDATA, 2, 2);
                        spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetMinPower, TXDATA, 4, PowerMeterProtocol.ID);
                        spHelper.PortData1.Ts = true;
                        step++;
                        break;
                    case 9:
                        if (setMinPowerOK)
                        {
                            rwFail = 0;
                            step++;
                        }
                        else
                        {
                            rwFail++;
                            step--;
                        }
                        break;
                    case 10:
                        /***********设置设置最大功率*************/
                        byte[] TXDATAMaxPwr = BitConverter.GetBytes(Convert.ToInt16(Convert.ToSingle(MaxPowerText) * 100));
                        // Same scaling and layout as the minimum power.
                        Array.Copy(TXDATAMaxPwr, 0, TXDATA, 2, 2);
                        spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.SetMaxPower, TXDATA, 4, PowerMeterProtocol.ID);
                        spHelper.PortData1.Ts = true;
                        step++;
                        break;
                    case 11:
                        if (setMaxPowerOK)
                        {
                            rwFail = 0;
                            step++;
                        }
                        else
                        {
                            rwFail++;
                            step--;
                        }
                        break;
                    case 12:
                        /***********读取设置信息******************/
                        Thread.Sleep(1000);
                        // Waits one second before reading the settings back. The read carries no
                        // payload, and its reply both sets getSetInfoOK and refreshes the InfoData
                        // rows with the new values.
                        spHelper.PortData1.Gcnt = powerMeterProtocol.Protocol_wr(spHelper.PortData1.TxBytes, PowerMeterProtocol.GetSetInformation);
                        spHelper.PortData1.Ts = true;
                        step++;
                        break;
                    case 13:
                        if (getSetInfoOK)
                        {
                            rwFail = 0;
                            step++;
                        }
                        else
                        {
                            rwFail++;
                            step--;
                        }
                        break;

                    case 14:
                        //所有设置完成
                        step = 0;
                        // On the success path the flags are cleared and the loop flag is dropped,
                        // so the while loop ends after this pass's 100 ms sleep.
                        getSetInfoOK = false;
                        setMaxNumberOK = false;
                        setStartRateOK = false;
                        setChannelSpacingOK = false;
                        setConversionSpeedOK = false;
                        setMinPowerOK = false;
                        setMaxPowerOK = false;
                        isRunSetParameterThread = false;
                        // Shown from the worker thread, so the thread does not finish until the
                        // box is closed.
                        MessageShow("设置完成!");
                        break;
                    default:
                        break;
                }
                // This sleep paces every step. A check runs about 100 ms after its send, and a
                // failing step is resent about every 200 ms.
                Thread.Sleep(100);
            }
            //复位控制变量
            step = 0;
            // Runs after success and after either abort, so the next press starts at step 0 with
            // no stale OK flag letting a check pass early.
            rwFail = 0;
            getSetInfoOK = false;
            setMaxNumberOK = false;
            setStartRateOK = false;
            setChannelSpacingOK = false;
            setConversionSpeedOK = false;
            setMinPowerOK = false;
            setMaxPowerOK = false;
        } 

        /// <summary>
        /// 初始化模块数据输出栏，默认C1，C2
        /// </summary>
        private void InitInfoData()
        {
            // Creates two placeholder rows, ModuleID 0 and 1, and sets moduleAmount to match so
            // that the reply handlers can index both.
            moduleAmount = 2;
            for (int i = 0; i < moduleAmount; i++)
            {
                InfoDataModel _infoData = new InfoDataModel()
                {
                    ModuleID = i.ToString()
                };
                this.InfoData.Add(_infoData);
            }
        }

        //输出控制窗口数据显示
        private int moduleAmount;
        /// <summary>
        /// 整个模块的连接状态
        /// </summary>
        private class PortState
        {
            /// <summary>
            /// Set true only by SpHelper_ConnectReceived and false only by the disconnect path of
            /// ConnectCmd. ConnectCmd uses it to choose between connecting and disconnecting.
            /// </summary>
            public bool IsLink;
            public int PortCount;
        }
    }
}
