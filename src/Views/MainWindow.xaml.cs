namespace SolteVex.Views
{
    using SolteVex.ViewModels;
    using System.Windows;

    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            this.InitializeComponent();
            // Created on the UI thread, so the device watch reports there.
            this.DataContext = new MainWindowViewModel();
        }
    }
}
