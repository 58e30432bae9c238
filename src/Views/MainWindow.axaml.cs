/*
 * Desktop window. Its markup loads in InitializeComponent, and App sets its MainViewModel.
 */
using Avalonia.Controls;
using Bitmap = Avalonia.Media.Imaging.Bitmap;

namespace ObvoDex.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent(); 
        }
    }
}
