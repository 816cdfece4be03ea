/*
 * Base for bindable models: subclasses call RaisePropertyChanged after changing a value, and every
 * subscribed handler gets the sender and the property name.
 */
using System.ComponentModel;

namespace TORRANIA
{
    /// <summary>
    /// 属性变更通知基类
    /// </summary>
    internal class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 通知界面属性已变更
        /// </summary>
        /// <param name="propertyName">属性名</param>
        public void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers the call does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
