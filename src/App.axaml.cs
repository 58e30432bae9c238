/*
 * Loads the Avalonia markup, chooses a root view to match the application lifetime, and gives it a
 * MainViewModel, built from the first command-line argument when there is one. On desktop it also
 * forwards URI activations to the running view model. On Windows it registers a per-user URL
 * scheme at startup, whose command relaunches the executable with the link as its first argument,
 * the value the argument branch reads. On exit it calls ANZTerminal.Shutdown.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using ObvoDex.ViewModels;
using ObvoDex.Views;
using Microsoft.Win32;
using System.Diagnostics;
using ObvoDex.Models;

namespace ObvoDex
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // When an argument is present, such as a link passed by the registered command,
                // the view model is seeded with it, and the Activated handler below is never
                // attached.
                if (desktop.Args != null && desktop.Args.Length > 0)
                {
                    desktop.MainWindow = new MainWindow
                    {
                        DataContext = new MainViewModel(desktop.Args[0])
                    };
                }
                else
                {
                    if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatableLifetime)
                    {
                        // The handler reads desktop.MainWindow when the event fires, so it finds
                        // the window assigned just below. Activations are dropped when there is no
                        // window or its DataContext is not a MainViewModel.
                        activatableLifetime.Activated += (s, a) =>
                        {
                            if (a is ProtocolActivatedEventArgs protocolArgs && protocolArgs.Kind == ActivationKind.OpenUri)
                            {
                                var dc = desktop?.MainWindow?.DataContext as MainViewModel;
                                if (dc != null)
                                {
                                    dc.LaunchWithArgs(protocolArgs.Uri.ToString());
                                }
                            }
                        };

                        desktop.MainWindow = new MainWindow
                        {
                            DataContext = new MainViewModel()
                        };

                    }
                    else
                    {
                        desktop.MainWindow = new MainWindow
                        {
                            DataContext = new MainViewModel()
                        };
                    }
                }

                // Only the desktop branch wires these handlers, so in single-view mode neither
                // scheme registration nor the ANZTerminal shutdown runs.
                desktop.Startup += OnStartup;
                desktop.Exit += OnExit;

            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = new MainView
                {
                    DataContext = new MainViewModel()
                };
            }

            base.OnFrameworkInitializationCompleted();
        }

        void OnStartup(object? s, ControlledApplicationLifetimeStartupEventArgs e)
        {
            if (OperatingSystem.IsWindows())
            {
                // Any exception while writing the registry is caught and discarded, so startup
                // carries on without the scheme.
                try
                {
                    // CreateSubKey opens the key or creates it under the current user's classes,
                    // so no elevation is needed. Because it is rewritten on every start, the
                    // command follows the executable if it moves.
                    using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\ssconnect"))
                    {
                        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                        if (!string.IsNullOrEmpty(exePath))
                        {
                            key.SetValue("", "URL:ObvoDex Protocol");
                            // An empty "URL Protocol" value is what Windows uses to treat this key
                            // as a URL scheme.
                            key.SetValue("URL Protocol", "");

                            using (var iconKey = key.CreateSubKey("DefaultIcon")) { iconKey.SetValue("", exePath + ",1"); }
                            // Windows replaces %1 with the full link. Quoting both parts keeps
                            // paths and links that contain spaces as single arguments.
                            using (var commandKey = key.CreateSubKey(@"shell\open\command")) { commandKey.SetValue("", "\"" + exePath + "\" \"%1\""); }
                        }
                    }
                }
                catch(Exception)
                {
                }
            }
        }
        void OnExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
        {
            ANZTerminal.Shutdown();
        }
    }

}
