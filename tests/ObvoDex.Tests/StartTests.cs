/*
 * Opens the main window under Avalonia's headless platform and checks its title, its size and its
 * one TextBlock, whose text follows the view model's status.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ObvoDex.ViewModels;
using ObvoDex.Views;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ObvoDex.Tests.StartTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvoDex.Tests;

public class StartTests
{
    /// <summary>
    /// The assembly attribute names this class, so headless tests build the app through this
    /// method: the program's own setup with the headless platform added.
    /// </summary>
    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [AvaloniaFact]
    public void WindowShowsReadyThenTheLinkAsStatus()
    {
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.Show();
        var status = window.GetLogicalDescendants().OfType<TextBlock>().Single();
        Assert.Equal(("ObvoDex", 200d, 250d), (window.Title, window.Width, window.Height));
        Assert.Equal("Ready", status.Text);

        // Host 0 is not acted on, so the new view model's status, and with it the same TextBlock,
        // shows the link itself.
        window.DataContext = new MainViewModel("ssconnect://0/http/5?extraData=%7B%7D");
        Assert.Equal("ssconnect://0/http/5?extraData=%7B%7D", status.Text);
    }
}
