using Avalonia;
using Avalonia.ReactiveUI;
using System;

namespace ObvoDex
{
    class Program
    {
        // The registered link scheme passes the link as the first argument, which App reads
        // from desktop.Args.
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .UseReactiveUI();
    }
}
