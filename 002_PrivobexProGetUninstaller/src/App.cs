/*
 * Entry point: runs the WPF application with MainWindow as its window.
 */
using System;
using System.Windows;

namespace Privobex.ProGet.Uninstaller
{
    public class App : Application
    {
        [STAThread]
        public static void Main() => new App().Run(new MainWindow());
    }
}
