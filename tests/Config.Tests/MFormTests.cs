/*
 * Tests `MForm` by driving its controls the way a user would. The static constructor points the
 * registry path and `ProgramFiles` into one temporary root. Each test gets its own working folder
 * and starts with no `.sac` or `MForm.RegName` key. The helpers look options up in
 * `Parameter.All`, so they always reach the most recently opened window. `Apply` clicks the Apply
 * button and answers each modal box it raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Config.Tests
{
  public class MFormTests : IDisposable
  {
    /// <summary>
    /// Unique for each run and shared by every test in the class.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "Config.Tests-" + Guid.NewGuid());
    static readonly string[] Subs = { "AddIcon", "AddConfLaunch", "AddCreateNew", "AddEdit" };
    readonly List<Form> windows = new List<Form>();

    static MFormTests()
    {
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
      Environment.SetEnvironmentVariable("ProgramFiles", "ProgramFiles"); // relative: inside each test's working folder
    }

    public MFormTests()
    {
      // A fresh folder for each test stops files unpacked by one test from being seen by the next.
      Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString())).FullName);
      // Passing false means no exception is thrown when the key is already absent.
      Registry.ClassesRoot.DeleteSubKeyTree(".sac", false);
      Registry.ClassesRoot.DeleteSubKeyTree(MForm.RegName, false);
    }

    public void Dispose() => windows.ForEach(w => w.Dispose());

    MForm Open()
    {
      var f = new MForm();
      windows.Add(f);
      // The form must be shown, because a child control's `Visible` is false while its form is
      // hidden.
      f.Show();
      return f;
    }

    static CheckBox CB(string name) => ((CBParameter)Parameter.All[name]).CheckBox;
    static ComboBox Lang => ((LParameter)Parameter.All["CurrLang"]).L;

    /// <summary>
    /// Calls the protected `OnClick`, so a check box toggles as if the mouse clicked it and a
    /// button raises `Click`; `CheckBox` has no `PerformClick`.
    /// </summary>
    static void Click(Control c) =>
      typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });

    // Clicks Apply, answering each message box with the next answer (Cancel past the last); gives back the boxes' captions
    static List<string> Apply(params DialogResult[] answers)
    {
      var captions = new List<string>();
      // Clicking Apply blocks inside each modal box, but this timer ticks on the UI thread within
      // that modal loop, so it can answer each box.
      using (var timer = new Timer { Interval = 50 })
      {
        timer.Tick += (a, b) =>
        {
          // Skipping boxes whose `DialogResult` is already set stops a box that is answered but
          // not yet closed from being counted twice.
          foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is MForm) && f.DialogResult == DialogResult.None).ToList())
          {
            captions.Add(box.Text);
            // The count is taken after the caption is added, so it works as a 1-based index: with
            // answers (Retry, Abort), box 1 gets Retry, box 2 gets Abort, and box 3 gets Cancel.
            box.DialogResult = captions.Count <= answers.Length ? answers[captions.Count - 1] : DialogResult.Cancel;
          }
        };
        timer.Start();
        // Returns only after every box it raised has closed; the timer is disposed afterwards.
        Click(((ButtonParameter)Parameter.All["Apply"]).Button);
      }
      return captions;
    }

    static RegistryKey Key(string path) => Registry.ClassesRoot.OpenSubKey(path);
    static string Installed(string file) => MForm.ProgFilesName + "\\" + file;

    [Fact]
    public void StartUnpacksFilesAndShowsTheDefaultLanguage()
    {
      Open();
      // Opening the window unpacks these files into the working folder.
      foreach (var file in new[] { "Icon.ico", "SAC.exe", "Editor.exe", "Lib\\Readme.sac", "Lib\\Examples\\Example.sac" })
        Assert.True(File.Exists(file), file);
      Assert.Equal("EN", Lang.SelectedItem);
      Assert.Equal("Associate .SAC files", CB("AssociateDotSAC").Text);
    }

    [Fact]
    public void PickedLanguageRelabelsAndIsSavedForTheNextStart()
    {
      Open();
      // Setting the selection fires the list's change callback, which relabels the window at once.
      Lang.SelectedItem = "RU";
      Assert.Equal("Применить", ((ButtonParameter)Parameter.All["Apply"]).Button.Text);
      // Answering No to the restart box keeps the window open.
      Assert.Equal(new[] { "Нужен перезапуск" }, Apply(DialogResult.No));
      // The second `Open` reads this file and selects the saved language.
      Assert.Equal("CurrLang=RU", File.ReadAllText(Installed("Settings.ini")).Trim());
      Open();
      Assert.Equal("RU", Lang.SelectedItem);
      Assert.Equal("Связать файлы .SAC с программой", CB("AssociateDotSAC").Text);
    }

    [Fact]
    public void OptionTreeChecksHidesAndLaysOutItsSubOptions()
    {
      var f = Open();
      var parent = CB("AssociateDotSAC");
      Click(parent);
      // Checking the parent checks every sub-option.
      Assert.All(Subs, s => Assert.Equal(CheckState.Checked, CB(s).CheckState));
      var ok = ((ButtonParameter)Parameter.All["Ok"]).Button;
      var apply = ((ButtonParameter)Parameter.All["Apply"]).Button;
      Assert.True(CB("AddEdit").Bottom <= ok.Top && CB("AddEdit").Left > parent.Left);
      Assert.True(ok.Right < apply.Left && apply.Right <= f.ClientSize.Width && apply.Bottom <= f.ClientSize.Height);
      Click(CB("AddEdit"));
      // One unchecked sub-option makes the parent indeterminate; checking it again restores
      // Checked.
      Assert.Equal(CheckState.Indeterminate, parent.CheckState);
      Click(CB("AddEdit"));
      Assert.Equal(CheckState.Checked, parent.CheckState);
      var height = f.Height;
      Click(parent);
      Assert.Equal(CheckState.Unchecked, parent.CheckState);
      Assert.All(Subs, s => Assert.False(CB(s).Visible));
      // Unchecking the parent hides every sub-option and shrinks the window while the buttons stay
      // below the parent.
      Assert.True(f.Height < height && parent.Bottom <= ok.Top);
    }

    [Fact]
    public void ApplyRegistersTheChosenEntriesAndRemovesTheOthers()
    {
      Open();
      Click(CB("AssociateDotSAC"));
      Assert.Equal(new[] { "Restart needed" }, Apply(DialogResult.No));
      Assert.Equal(MForm.RegName, Key(".sac").GetValue(""));
      Assert.NotNull(Key(".sac\\ShellNew"));
      Assert.Equal(1, Key(MForm.RegName).GetValue("version"));
      Assert.Equal("exec", Key(MForm.RegName + "\\shell").GetValue(""));
      Assert.Equal($"\"{Installed("Executor.exe")}\" \"%1\"", Key(MForm.RegName + "\\shell\\exec\\command").GetValue(""));
      Assert.Equal($"\"{Installed("Executor.exe")}\" \"%1\" \"!conf\"", Key(MForm.RegName + "\\shell\\params_exec\\command").GetValue(""));
      Assert.Equal($"\"{Installed("Editor.exe")}\" \"%1\"", Key(MForm.RegName + "\\shell\\edit\\command").GetValue(""));
      Assert.Equal($"\"{Installed("Icon.ico")}\"", Key(MForm.RegName + "\\DefaultIcon").GetValue(""));
      Assert.All(new[] { "Executor.exe", "Icon.ico", "Editor.exe", "Settings.ini" }, file => Assert.True(File.Exists(Installed(file)), file));

      // Unchecks each sub-option. The shell\exec entry below remains because no sub-option
      // controls it.
      foreach (var s in Subs)
        Click(CB(s));
      Assert.Equal(new[] { "Restart needed" }, Apply(DialogResult.No));
      Assert.Null(Key(".sac\\ShellNew"));
      Assert.Null(Key(MForm.RegName + "\\DefaultIcon"));
      Assert.Null(Key(MForm.RegName + "\\shell\\params_exec"));
      Assert.Null(Key(MForm.RegName + "\\shell\\edit"));
      Assert.NotNull(Key(MForm.RegName + "\\shell\\exec"));
      Assert.False(File.Exists(Installed("Icon.ico")));
    }

    [Fact]
    public void NewWindowShowsTheRegisteredChoices()
    {
      Open();
      Click(CB("AddConfLaunch"));
      Click(CB("AddEdit"));
      Apply(DialogResult.No);
      Open();
      // The second window takes these states from what the first window registered.
      Assert.Equal(new[] { true, false, false, true }, Subs.Select(s => CB(s).Checked));
      Assert.Equal(CheckState.Indeterminate, CB("AssociateDotSAC").CheckState);
    }

    [Fact]
    public void ApplyUncheckedUndoesTheAssociation()
    {
      Open();
      Apply(DialogResult.No);
      Click(CB("AssociateDotSAC"));
      // Checks the parent and then unchecks it again, so Apply undoes the install done by the
      // first Apply.
      Click(CB("AssociateDotSAC"));
      Assert.Equal(new[] { "Restart needed" }, Apply(DialogResult.No));
      Assert.Null(Key(".sac"));
      Assert.Null(Key(MForm.RegName));
      Assert.False(Directory.Exists(MForm.ProgFilesName));
      Assert.All(new[] { "Icon.ico", "SAC.exe", "Editor.exe" }, file => Assert.False(File.Exists(file), file));

      Click(CB("AssociateDotSAC"));
      Assert.Equal(new[] { "Restart needed" }, Apply(DialogResult.No));
      Assert.All(new[] { "Executor.exe", "Icon.ico", "Editor.exe" }, file => Assert.True(File.Exists(Installed(file)), file));
    }

    [Fact]
    public void ExtensionOfAnotherProgramIsAskedAboutUntilAbortedOrIgnored()
    {
      Registry.ClassesRoot.CreateSubKey(".sac").SetValue("", "Other.Program");
      Open();
      // Retry asks the same question again. Abort stops with the other program's value kept and
      // nothing of ours written.
      Assert.Equal(new[] { ".sac files are taken", ".sac files are taken" }, Apply(DialogResult.Retry, DialogResult.Abort));
      Assert.Equal("Other.Program", Key(".sac").GetValue(""));
      Assert.Null(Key(MForm.RegName));
      // Ignore takes the extension over; the second box is the restart notice, answered No.
      Assert.Equal(2, Apply(DialogResult.Ignore, DialogResult.No).Count);
      Assert.Equal(MForm.RegName, Key(".sac").GetValue(""));
    }

    [Fact]
    public void NewerRegisteredVersionIsKeptWhenCancelled()
    {
      // A registered version one higher than ours triggers the warning, and Cancel leaves that key
      // unchanged.
      Registry.ClassesRoot.CreateSubKey(MForm.RegName).SetValue("version", MForm.version + 1);
      Open();
      Assert.Equal(new[] { "Newer version registered" }, Apply(DialogResult.Cancel));
      Assert.Equal(MForm.version + 1, Key(MForm.RegName).GetValue("version"));
      Assert.Null(Key(MForm.RegName + "\\shell"));
    }
  }
}
