using System.Windows;

namespace FSX2BMAP
{
    /// <summary>
    /// LANSetting.xaml の相互作用ロジック
    /// </summary>
    public partial class LANSetting : Window
    {
        public LANSetting()
        {
            InitializeComponent();
        }

        //OKボタン: Cancel (IsCancel) は DialogResult を false にして閉じる
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
