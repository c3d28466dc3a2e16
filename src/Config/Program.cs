using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Config
{
  public delegate void ClickHandler();

  static class Program
  {
    internal static Form f; // the window being built: options add their controls to it

    internal static bool ExistsSubKey(RegistryKey key, string name)
    {
      // Opened read-only just to test that it exists, then closed at once.
      var sub = key.OpenSubKey(name);
      sub?.Close();
      return sub != null;
    }

    internal static RegistryKey OpenOrCreate(RegistryKey key, string name)
    {
      return key.CreateSubKey(name); // opens it for writing, creating it when missing
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
      Application.Run(new MForm());
    }
  }
}
