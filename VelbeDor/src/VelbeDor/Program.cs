/*
 * Starts the app: applies WinForms settings, then runs MainWindow until it closes.
 */
using System;
using System.Windows.Forms;

namespace VelbeDor;

internal static class Program
{
  [STAThread]
  private static void Main()
  {
    ApplicationConfiguration.Initialize();
    Application.Run(new MainWindow());
  }
}
