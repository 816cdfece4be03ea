/*
 * Sets a new TunableLaserSource as the window's data context. A combo-box selection change sets
 * that class's static isSetSelectedChange flag, which its timer then picks up.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace TORRANIA
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new TunableLaserSource();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TunableLaserSource.isSetSelectedChange = true;
        }
    }
}
