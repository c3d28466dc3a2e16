/*
 * Sets the current locale to the first listed language, then replaces it with the last `CurrLang`
 * value from the file if the file exists. All other keys are ignored.
 */
using System.IO;

using GL = LocaleData.LocaleData;

namespace SettingsData
{
  public static class SettingsData
  {
    // Reads the key=value lines that MForm.Save writes
    public static void LoadSettings(string file)
    {
      GL.CurrLocale = GL.LangList[0];
      if (!File.Exists(file))
        return;
      foreach (var line in File.ReadAllLines(file))
      {
        var eq = line.IndexOf('=');
        if (eq > 0 && line.Substring(0, eq) == "CurrLang")
          GL.CurrLocale = line.Substring(eq + 1);
      }
    }
  }
}
