/*
 * Runs the Velopack startup hooks without applying pending updates automatically, then creates,
 * initializes and runs the WPF application.
 */
using System;
using System.Windows;

namespace RalvaRel.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
