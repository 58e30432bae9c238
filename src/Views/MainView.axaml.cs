using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObvoDex.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// The view binds Status from the MainViewModel set as DataContext by the window or
        /// single-view lifetime.
        /// </summary>
        public MainView()
        {
            InitializeComponent();
        }
    }
}
