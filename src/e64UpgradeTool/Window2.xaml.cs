/*
 * Dialog for editing a device address that works through public fields. The caller sets
 * deviceAddress and defaultDeviceAddress before showing it, then reads deviceAddress after it
 * closes. Only button1 and button3 change that field.
 */
using System.Windows;
using System.Windows.Controls;

namespace e64UpgradeTool
{
    /// <summary>
    /// Interaction logic for Window2.xaml
    /// </summary>
    public partial class Window2 : Window
    {
        public string deviceAddress;
        public string defaultDeviceAddress;
        public Window2()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textBox1.Text = deviceAddress;
        }
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            deviceAddress = textBox1.Text;
            this.Close();
        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            // Puts the default back in the field and box but keeps the dialog open, so button2
            // then closes with the default already saved.
            deviceAddress = defaultDeviceAddress;
            textBox1.Text = deviceAddress;
        }
    }
}
