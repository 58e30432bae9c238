/*
 * View model for the main window. It exposes a fixed title and size plus a Status string that
 * raises ReactiveUI change notifications. Built with launch arguments, it shows the raw argument
 * text, then passes the text and itself to URISchemeLaunch.ParseURI.
 */
using ReactiveUI;
using ObvoDex.Models;

namespace ObvoDex.ViewModels;

public class MainViewModel : ReactiveObject
{
    public string Greeting => "ObvoDex";
    public int WindowWidth => 200;
    public int WindowHeight => 250;
    /// <summary>
    /// RaiseAndSetIfChanged only raises a notification when the new value differs from the stored
    /// one.
    /// </summary>
    public string Status { get => status; set => this.RaiseAndSetIfChanged(ref status, value); }
    private string status = "Ready";

    public MainViewModel()
    {

    }

    public MainViewModel(string args)
    {
        LaunchWithArgs(args);
    }

    public void LaunchWithArgs(string args)
    {
        UpdateStatus(args);
        URISchemeLaunch.ParseURI(args, this);
    }

    public void UpdateStatus(String status)
    {
        this.Status = status;
    }
}
