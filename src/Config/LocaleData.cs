/*
 * Loads key-to-text tables for each language from the program's embedded `.lng` resources and
 * looks up text in the current locale. `LoadLocale` must run before `Translate` can return real
 * text, and `CurrLocale` is set from outside this class.
 */
using System.Collections.Generic;
using System.IO;

using PS = PABCSystem.PABCSystem;

namespace LocaleData
{
  public static class LocaleData
  {
    public static string[] LangList = { "EN", "RU" };
    public static string CurrLocale;

    /// <summary>
    /// Keyed by language code. Each `LoadLocale` call replaces every language's table, so only the
    /// last loaded section remains.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>();

    // Reads the key=text lines of one section ("#Name" up to the next "#...") of every language's file
    public static void LoadLocale(string section)
    {
      foreach (var lang in LangList)
      {
        var texts = Texts[lang] = new Dictionary<string, string>();
        var rdr = new StreamReader(PS.GetResourceStream(lang + ".lng"));
        var inside = false;
        string line;
        while ((line = rdr.ReadLine()) != null)
        {
          // `eq > 0` skips lines with an empty key. Only the first '=' splits the line, so "a=b=c"
          // gives key "a" and text "b=c". A repeated key keeps its last text.
          var eq = line.IndexOf('=');
          // The whole trimmed header is compared, so `section` must include its leading '#'. Any
          // other header ends the section.
          if (line.StartsWith("#"))
            inside = line.Trim() == section;
          else if (inside && eq > 0)
            texts[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
        rdr.Close();
      }
    }

    public static string Translate(string key)
    {
      // Returns "[key]" when no locale is set, the locale has no table, or the key is missing; for
      // example a missing "Ok" gives "[Ok]".
      if (CurrLocale != null && Texts.TryGetValue(CurrLocale, out var texts) && texts.TryGetValue(key, out var text))
        return text;
      return "[" + key + "]";
    }
  }
}
