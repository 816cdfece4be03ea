/*
 * Holds one row of module readings, all as strings; each setter stores its value and then raises
 * PropertyChanged with the property's own name, so a bound view refreshes that one cell. No value
 * is parsed, checked or converted here.
 */
namespace TORRANIA
{
    /// <summary>
    /// 模块数据输出栏的一行
    /// </summary>
    internal class InfoDataModel : NotificationObject
    {
        /// <summary>
        /// 模块号
        /// </summary>
        private string moduleID;
        public string ModuleID
        {
            get { return moduleID; }
            set
            {
                // The field is written before the event so a handler that reads ModuleID back sees
                // the new value.
                moduleID = value;
                // The string must match the property name exactly; a typo compiles but leaves
                // bindings on ModuleID stale.
                RaisePropertyChanged("ModuleID");
            }
        }

        /// <summary>
        /// 软件版本
        /// </summary>
        private string softVer;
        public string SoftVer
        {
            get { return softVer; }
            set
            {
                // There is no equality check, so assigning the same version string again still
                // raises the event.
                softVer = value;
                RaisePropertyChanged("SoftVer");
            }
        }

        /// <summary>
        /// 硬件版本
        /// </summary>
        private string hardVer;
        public string HardVer
        {
            get { return hardVer; }
            set
            {
                hardVer = value;
                RaisePropertyChanged("HardVer");
            }
        }

        /// <summary>
        /// 波道数
        /// </summary>
        private string number;
        public string Number
        {
            get { return number; }
            set
            {
                // Stored as given: text such as "0", a negative number or a non-number is kept
                // without complaint.
                number = value;
                RaisePropertyChanged("Number");
            }
        }

        /// <summary>
        /// 起始频率
        /// </summary>
        private string startRate;
        public string StartRate
        {
            get { return startRate; }
            set
            {
                startRate = value;
                // Each setter is independent, so filling a row raises one event per property
                // assigned.
                RaisePropertyChanged("StartRate");
            }
        }

        /// <summary>
        /// 波道间隔
        /// </summary>
        private string channelSpacing;
        public string ChannelSpacing
        {
            get { return channelSpacing; }
            set
            {
                channelSpacing = value;
                RaisePropertyChanged("ChannelSpacing");
            }
        }

        /// <summary>
        /// 调谐速度
        /// </summary>
        private string convertionSpeed;
        /// <summary>
        /// The raised name repeats this exact spelling, so renaming the property means changing the
        /// string in the setter too.
        /// </summary>
        public string ConvertionSpeed
        {
            get { return convertionSpeed; }
            set
            {
                convertionSpeed = value;
                RaisePropertyChanged("ConvertionSpeed");
            }
        }

        /// <summary>
        /// 最小功率
        /// </summary>
        private string minPower;
        public string MinPower
        {
            get { return minPower; }
            set
            {
                // Nothing ties MinPower to MaxPower; a row may hold a minimum above its maximum.
                minPower = value;
                RaisePropertyChanged("MinPower");
            }
        }

        /// <summary>
        /// 最大功率
        /// </summary>
        private string maxPower;
        public string MaxPower
        {
            get { return maxPower; }
            set
            {
                maxPower = value;
                RaisePropertyChanged("MaxPower");
            }
        }

        /// <summary>
        /// 激光器状态
        /// </summary>
        private string laserState;
        public string LaserState
        {
            get { return laserState; }
            set
            {
                // Null is allowed and still raises the event; a bound text cell then shows
                // nothing.
                laserState = value;
                RaisePropertyChanged("LaserState");
            }
        }

        /// <summary>
        /// 当前波道
        /// </summary>
        private string laserNumber;
        public string LaserNumber
        {
            get { return laserNumber; }
            set
            {
                laserNumber = value;
                RaisePropertyChanged("LaserNumber");
            }
        }

        /// <summary>
        /// 波长
        /// </summary>
        private string wavelength;
        public string Wavelength
        {
            get { return wavelength; }
            set
            {
                wavelength = value;
                RaisePropertyChanged("Wavelength");
            }
        }

        /// <summary>
        /// 功率
        /// </summary>
        private string dbm;
        public string Dbm
        {
            get { return dbm; }
            set
            {
                // The value carries no unit of its own; whatever the string holds is what a
                // binding shows.
                dbm = value;
                RaisePropertyChanged("Dbm");
            }
        }

        /// <summary>
        /// 温度
        /// </summary>
        private string temperature;
        public string Temperature
        {
            get { return temperature; }
            set
            {
                temperature = value;
                // The event fires on whichever thread assigns the property; these setters do no
                // dispatching of their own.
                RaisePropertyChanged("Temperature");
            }
        }
    }
}
