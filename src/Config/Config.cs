/*
 * Builds a settings window that decides whether .sac files are registered with the Windows shell
 * under the ProgID in RegName, and writes or removes that registration under HKEY_CLASSES_ROOT.
 * Check-box parameters form a tree: clicking a box checks all its descendants, a child's change
 * moves its parent to checked or indeterminate, and layout hides the children of an unchecked box.
 * The MForm constructor creates the language list, the association boxes and an Ok/Apply row. It
 * then calls Load, which unpacks embedded files and sets the boxes from existing registry keys.
 * Save reads the boxes back to rewrite keys and copy files into a Program Files folder, or to
 * remove them all.
 */
#pragma warning disable 105

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using System.Media;
using System.Numerics;

using PABCSystem;

using GL = LocaleData.LocaleData;
using GP = SettingsData.SettingsData;
using PS = PABCSystem.PABCSystem;

namespace Config
{
  /// <summary>
  /// A parameter shown as a three-state check box whose sub-parameters are indented under it and
  /// shown only while the box is not unchecked.
  /// </summary>
  public class CBParameter : Parameter
  {
    internal CheckBox CheckBox;

    internal override void SetVis(bool val)
    {
      base.SetVis(val);
      CheckBox.Visible = val;
    }

    /// <summary>
    /// Checks this box and, recursively, every check-box descendant; other kinds of sub-parameter
    /// are left as they are.
    /// </summary>
    internal void SetChecked()
    {
      CheckBox.CheckState = CheckState.Checked;

      foreach (var a in SubPar)
        if (a is CBParameter b)
          b.SetChecked();
    }

    /// <summary>
    /// Indeterminate counts as checked, but any check-box ancestor that is unchecked overrides it.
    /// For example, AddIcon checked under an unchecked AssociateDotSAC returns false.
    /// </summary>
    internal override bool GetCBChecked()
    {
      if ((Parent is CBParameter) && !Parent.GetCBChecked())
        return false;
      return CheckBox.CheckState != CheckState.Unchecked;
    }

    /// <summary>
    /// Places the box at (x, y), moves y past it with a 5 px gap and widens maxw. Visible children
    /// are then laid out 30 px further right, each continuing from the y left by the previous one.
    /// </summary>
    internal override void ValidatePos(int x, ref int y, ref int maxw)
    {
      CheckBox.Location = new Point(x, y);
      y += CheckBox.Height + 5;
      maxw = PS.Max(maxw, CheckBox.Left + CheckBox.Width);

      if (CheckBox.CheckState == CheckState.Unchecked)
        foreach (var a in SubPar)
          a.SetVis(false);
      else
        foreach (var a in SubPar)
        {
          a.SetVis(true);
          a.ValidatePos(x + 30, ref y, ref maxw);
        }
    }

    internal override void ValidateName()
    {
      base.ValidateName();
      CheckBox.Text = Text;
    }

    internal CBParameter(string Name, CheckState State = CheckState.Unchecked) : base(Name)
    {
      Program.f.Controls.Add(CheckBox = new CheckBox());
      // With AutoCheck off, the click handler below decides the next state instead of the control
      // cycling on its own.
      CheckBox.AutoCheck = false;
      CheckBox.AutoSize = true;

      CheckBox.CheckState = State;
      // Checked goes to Unchecked, while Unchecked or Indeterminate goes to Checked together with
      // all descendants. Only the direct parent is told to recompute, and then the whole layout is
      // redone so children appear or disappear.
      CheckBox.Click += (a, b) =>
      {
        if (CheckBox.CheckState == CheckState.Checked)
          CheckBox.CheckState = CheckState.Unchecked;
        else
          SetChecked();
        if (Parent != null)
          Parent.SubParStateChanged();

        Parameter.ValidatePosAll();
      };

      // Non-check-box children count as checked. If all children are checked, the box becomes
      // Checked, and if only some are, it becomes Indeterminate. If none are, the state is left as
      // it was.
      SubParStateChanged += () =>
      {
        if (SubPar.Count != 0)
        {
          if (SubPar.All(a => !(a is CBParameter) || (a as CBParameter).CheckBox.CheckState == CheckState.Checked))
            CheckBox.CheckState = CheckState.Checked;
          else if (SubPar.Any(a => !(a is CBParameter) || (a as CBParameter).CheckBox.CheckState == CheckState.Checked))
            CheckBox.CheckState = CheckState.Indeterminate;
        }
      };
    }
  }

  /// <summary>
  /// Adapts a parameterless ClickHandler to the (sender, EventArgs) signature that Button.Click
  /// expects.
  /// </summary>
  public class ClickRelay
  {
    public ClickHandler Click;
    public ClickRelay(ClickHandler _Click)
    {
      Click = _Click;
    }
    public void OnClick(object a, EventArgs b)
    {
      Click();
    }
  }

  public class ButtonParameter : Parameter
  {
    internal Button Button;
    /// <summary>
    /// Does nothing because the enclosing BsParameter positions its buttons from the form's Resize
    /// event instead.
    /// </summary>
    internal override void ValidatePos(int x, ref int y, ref int maxw)
    {
    }
    internal override void ValidateName()
    {
      base.ValidateName();
      Button.Text = Text;
    }
    internal ButtonParameter(string Name, ClickHandler Click) : base(Name)
    {
      var relay = new ClickRelay(Click);
      Program.f.Controls.Add(Button = new Button());
      // A null handler leaves the button without any click action.
      if (relay.Click != null)
        Button.Click += relay.OnClick;
      Button.AutoSize = true;
    }
  }

  /// <summary>
  /// A row of buttons kept at the bottom-right corner of the form.
  /// </summary>
  public class BsParameter : Parameter
  {
    internal ButtonParameter[] Buttons;
    internal override void ValidatePos(int x, ref int y, ref int maxw)
    {
      // Reserves the tallest button's height and a width equal to the sum of the button widths
      // plus 5 px between buttons and 20 px margin. For two 75 px buttons that is 175. Max needs
      // at least one button.
      y += Buttons.Select(a => a.Button.Height).Max();
      maxw = PS.Max(maxw, Buttons.Select(a => a.Button.Width).Sum() + (Buttons.Length - 1) * 5 + 20);
    }
    internal override void ValidateName()
    {
      foreach (var a in Buttons)
        a.ValidateName();
    }
    internal BsParameter(params Tuple<string, Action>[] BC) : base("")
    {
      Buttons = new ButtonParameter[BC.Length];
      for (var i = 0; i <= BC.Length - 1; i++)
        Buttons[i] = new ButtonParameter(BC[i].Item1, BC[i].Item2 != null ? new ClickHandler(BC[i].Item2.Invoke) : null);
      Program.f.Resize += (a, b) =>
      {
        // Walks right to left from form width − 20 − last width, with bottoms at form height − 40.
        // On a 400 px form with two 75 px buttons, the last sits at left 305 and the first at 225.
        var nx = Program.f.Width - 20 - Buttons.Last().Button.Width;
        var ny = Program.f.Height - 40;
        for (var i = Buttons.Length - 1; i >= 0; i--)
        {
          Buttons[i].Button.Left = nx;
          Buttons[i].Button.Top = ny - Buttons[i].Button.Height;
          nx -= Buttons[i].Button.Width + 5;
        }
      };
    }
  }

  public class MForm : Form
  {
    /// <summary>
    /// Used both as the ProgID key name and as the folder name under Program Files.
    /// </summary>
    internal const string RegName = "ScriptAutoClicker"; //ProgID name
    /// <summary>
    /// Written into the ProgID key; Save warns before overwriting a key whose stored version is
    /// higher.
    /// </summary>
    internal const int version = 1;

    internal static string ProgFilesName = Environment.GetEnvironmentVariable("ProgramFiles") + "\\" + RegName;

    internal static void DeleteFolder(string dir)
    {
      if (!Directory.Exists(dir)) return;
      foreach (var d in Directory.EnumerateDirectories(dir))
        DeleteFolder(d);
      foreach (var f in Directory.EnumerateFiles(dir))
        File.Delete(f);
      Directory.Delete(dir);
    } // Deletes folder with all files and subfolders or does nothing if folder doesn't exist

    /// <summary>
    /// Overwrites fname if present and closes both streams, so the source stream cannot be reused.
    /// </summary>
    internal static void FileFromStream(string fname, Stream str)
    {
      var fst = File.Create(fname);
      str.CopyTo(fst);
      fst.Close();
      str.Close();
    }

    /// <summary>
    /// Reads the lib_pack resource as a sequence of records: a length-prefixed directory string, a
    /// file name string, an Int64 byte count, then the bytes. The bytes are copied in chunks of at
    /// most 4096, so 10000 bytes go as 4096, 4096, 1808. Existing files are overwritten.
    /// </summary>
    internal static void LoadLib()
    {
      Directory.CreateDirectory("Lib");
      var rdr = new BinaryReader(PS.GetResourceStream("lib_pack"));
      while (rdr.BaseStream.Position < rdr.BaseStream.Length)
      {
        var dir = rdr.ReadString();
        Directory.CreateDirectory(dir);
        var w = new BinaryWriter(File.Create(dir + "\\" + rdr.ReadString()));
        var size = rdr.ReadInt64();
        while (size > 0)
        {
          var cur = PS.Min(4096L, size);
          w.Write(rdr.ReadBytes((int)cur));
          size -= cur;
        }
        w.Close();
      }
    }

    internal void Load()
    {
      LocaleData.LocaleData.LoadLocale("#Config");

      // This is the same Settings.ini that Save writes.
      SettingsData.SettingsData.LoadSettings(Environment.GetEnvironmentVariable("ProgramFiles") + "\\ScriptAutoClicker\\Settings.ini");

      (Parameter.All["CurrLang"] as LParameter).L.SelectedItem = LocaleData.LocaleData.CurrLocale;
      // Files are unpacked into the working directory only when missing; Save copies these into
      // Program Files.
      if (!File.Exists("Icon.ico"))
        FileFromStream("Icon.ico", PS.GetResourceStream("Icon.ico"));
      if (!File.Exists("SAC.exe"))
        FileFromStream("SAC.exe", PS.GetResourceStream("SAC.exe"));
      if (!File.Exists("Editor.exe"))
        FileFromStream("Editor.exe", PS.GetResourceStream("Editor.exe"));
      LoadLib();
      var root = Registry.ClassesRoot;
      var fsac = root.OpenSubKey(".sac");
      // The association counts as ours only when the default value of .sac equals RegName.
      // RegExists is also true when only the ProgID key is present.
      var RegSacMatches = (fsac != null) && (fsac.GetValue("") as string == RegName);
      var RegExists = RegSacMatches || Program.ExistsSubKey(root, RegName);
      // With no registration at all, the boxes keep the states given in the constructor.
      if (!RegExists)
        fsac?.Close();
      else
      {
        (Parameter.All["AssociateDotSAC"] as CBParameter).
          CheckBox.Checked = RegSacMatches;
        if (fsac != null)
        {
          (Parameter.All["AddCreateNew"] as CBParameter).
            CheckBox.Checked = Program.ExistsSubKey(fsac, "ShellNew");
          fsac.Close();
        }
        var freg = root.OpenSubKey(RegName);
        if (freg != null)
        {
          (Parameter.All["AddIcon"] as CBParameter).
            CheckBox.Checked = Program.ExistsSubKey(freg, "DefaultIcon");
          var fshell = freg.OpenSubKey("shell");
          if (fshell != null)
          {
            (Parameter.All["AddConfLaunch"] as CBParameter).
              CheckBox.Checked = Program.ExistsSubKey(fshell, "params_exec");
            (Parameter.All["AddEdit"] as CBParameter).
              CheckBox.Checked = Program.ExistsSubKey(fshell, "edit");
            fshell.Close();
          }
          freg.Close();
        }
        // Checked was set directly, without the click handler, so each parent is recomputed from
        // its children. For example, an unchecked AssociateDotSAC with AddIcon checked but AddEdit
        // unchecked becomes Indeterminate.
        foreach (var v in Parameter.All.Values)
          if (v.SubParStateChanged != null)
            v.SubParStateChanged();
      }
    }

    internal void Save()
    {
      // Set whenever a key that the shell reads is created or removed.
      var NeedRestart = false;
      if (Parameter.All["AssociateDotSAC"].GetCBChecked())
      {
        var freg = Registry.ClassesRoot.OpenSubKey(".sac");
        if (freg == null) // if extension key missing then ~ExistsSubKey('ShellNew')
          NeedRestart = true;
        else
        {
          if (!Program.ExistsSubKey(freg, "ShellNew"))
            NeedRestart = true;
          // Abort leaves without changes, Retry re-reads the key, and Ignore continues and takes
          // the extension over.
          while ((freg != null) && (freg.GetValue("") as string != RegName))
          {
            var res = MessageBox.Show(string.Format(LocaleData.LocaleData.Translate("Text|reg used"), freg.GetValue("")), LocaleData.LocaleData.Translate("Cap|reg used"), MessageBoxButtons.AbortRetryIgnore);
            if (res == DialogResult.Retry)
            {
              freg.Close();
              freg = Registry.ClassesRoot.OpenSubKey(".sac"); // !ExistsSubKey('.sac') is almost impossible here
            }
            else if (res == DialogResult.Ignore)
              break;
            else
              return;
          }
          freg?.Close();
          // The whole .sac tree is dropped and recreated, so ShellNew survives only when
          // AddCreateNew is checked.
          if (Program.ExistsSubKey(Registry.ClassesRoot, ".sac"))
            Registry.ClassesRoot.DeleteSubKeyTree(".sac");
        }
        freg = Registry.ClassesRoot.CreateSubKey(".sac");
        freg.SetValue("", RegName);
        if (Parameter.All["AddCreateNew"].GetCBChecked())
        {
          var fshnew = Program.OpenOrCreate(freg, "ShellNew");
          fshnew.SetValue("NullFile", "");
          fshnew.Close();
        }
        else
        {
          if (Program.ExistsSubKey(freg, "ShellNew"))
            freg.DeleteSubKeyTree("ShellNew");
        }
        freg.Close();
        // ########## Options | RegSac ########## //
        Directory.CreateDirectory(ProgFilesName);
        // Opened writable because the values below are set on it.
        freg = Registry.ClassesRoot.OpenSubKey(RegName, true);
        if (freg != null)
        {
          if (freg.GetValue("version") is int RegVersion)
          {
            if (RegVersion > version)
            {
              // Cancel stops here; the .sac key written above stays as written.
              if (MessageBox.Show(string.Format(LocaleData.LocaleData.Translate("Text|reg ver"), RegVersion, MForm.version), LocaleData.LocaleData.Translate("Cap|reg ver"), MessageBoxButtons.OKCancel) != DialogResult.OK)
                return;
            }
          }
        }
        else
          freg = Registry.ClassesRoot.CreateSubKey(RegName);
        freg.SetValue("", "SAC Script");
        freg.SetValue("version", MForm.version);
        if (!Program.ExistsSubKey(freg, "shell"))
          NeedRestart = true;
        var fshell = Program.OpenOrCreate(freg, "shell");
        fshell.SetValue("", "exec");
        if (!File.Exists("SAC.exe")) // unpacked at start, deleted by a save without the association
          FileFromStream("SAC.exe", PS.GetResourceStream("SAC.exe"));
        File.Copy("SAC.exe", ProgFilesName + "\\Executor.exe", true);
        var fexec = Program.OpenOrCreate(fshell, "exec");
        fexec.SetValue("", LocaleData.LocaleData.Translate("Exec"));
        var fexcod = Program.OpenOrCreate(fexec, "command");
        // The shell replaces %1 with the clicked file's path, and both paths are quoted so spaces
        // survive.
        fexcod.SetValue("", string.Format("\"{0}\\Executor.exe\" \"%1\"", ProgFilesName));
        fexcod.Close();
        fexec.Close();
        if (Parameter.All["AddIcon"].GetCBChecked())
        {
          if (!File.Exists("Icon.ico"))
            FileFromStream("Icon.ico", PS.GetResourceStream("Icon.ico"));
          File.Copy("Icon.ico", ProgFilesName + "\\Icon.ico", true);
          if (!Program.ExistsSubKey(freg, "DefaultIcon"))
            NeedRestart = true;
          var freicon = Program.OpenOrCreate(freg, "DefaultIcon");
          freicon.SetValue("", string.Format("\"{0}\\Icon.ico\"", ProgFilesName));
          freicon.Close();
        }
        else
        {
          // The folder was created above, so deleting a missing icon file does not fail.
          File.Delete(ProgFilesName + "\\Icon.ico");
          if (Program.ExistsSubKey(freg, "DefaultIcon"))
          {
            freg.DeleteSubKey("DefaultIcon");
            NeedRestart = true;
          }
        }
        if (Parameter.All["AddConfLaunch"].GetCBChecked())
        {
          if (!Program.ExistsSubKey(fshell, "params_exec"))
          {
            NeedRestart = true;
          }
          var fpexec = Program.OpenOrCreate(fshell, "params_exec");
          fpexec.SetValue("", LocaleData.LocaleData.Translate("ConfLaunch"));
          var fpexcod = Program.OpenOrCreate(fpexec, "command");
          // Same command as exec, plus a third argument "!conf".
          fpexcod.SetValue("", string.Format("\"{0}\\Executor.exe\" \"%1\" \"!conf\"", ProgFilesName));
          fpexcod.Close();
          fpexec.Close();
        }
        else
        {
          if (Program.ExistsSubKey(fshell, "params_exec"))
          {
            fshell.DeleteSubKeyTree("params_exec");
            NeedRestart = true;
          }
        }
        if (Parameter.All["AddEdit"].GetCBChecked())
        {
          if (!File.Exists("Editor.exe"))
            FileFromStream("Editor.exe", PS.GetResourceStream("Editor.exe"));
          File.Copy("Editor.exe", ProgFilesName + "\\Editor.exe", true);
          if (!Program.ExistsSubKey(fshell, "edit"))
          {
            NeedRestart = true;
          }
          var fedit = Program.OpenOrCreate(fshell, "edit");
          fedit.SetValue("", GL.Translate("Edit"));
          var fedcod = Program.OpenOrCreate(fedit, "command");
          fedcod.SetValue("", string.Format("\"{0}\\Editor.exe\" \"%1\"", ProgFilesName));
          fedcod.Close();
          fedit.Close();
        }
        else
        {
          if (Program.ExistsSubKey(fshell, "edit"))
          {
            fshell.DeleteSubKeyTree("edit");
            NeedRestart = true;
          }
        }
        // ########## ProgID.shell{.verb} ########## //

        fshell.Close();
        freg.Close();

        // ########## ProgID ########## //

        var str = new StreamWriter(File.Create(string.Format("{0}\\Settings.ini", ProgFilesName)));
        str.WriteLine(string.Format("CurrLang={0}", LocaleData.LocaleData.CurrLocale));
        str.Close();
        // ########## Settings.ini ########## //
      }
      else // End .sac asociation
      {
        // Removal deletes the ProgID key, but deletes .sac only when it still points at RegName,
        // so another program's association is kept.
        if (Program.ExistsSubKey(Registry.ClassesRoot, RegName))
        {
          Registry.ClassesRoot.DeleteSubKeyTree(RegName);
          NeedRestart = true;
        }

        var fsac = Registry.ClassesRoot.OpenSubKey(".sac");
        if (fsac != null)
        {
          var partner = fsac.GetValue("") as string;
          fsac.Close();
          if (partner == RegName)
          {
            Registry.ClassesRoot.DeleteSubKeyTree(".sac");
            NeedRestart = true;
          }
        }
        DeleteFolder(ProgFilesName);
        // Lib was created by LoadLib at startup; it is deleted only when empty.
        if (Directory.EnumerateFileSystemEntries("Lib").Count() == 0)
          Directory.Delete("Lib");

        File.Delete("Icon.ico");
        File.Delete("SAC.exe");
        File.Delete("Editor.exe");

        NeedRestart = true;
      }
      // No restart question is asked if no shell-visible key changed.
      if (!NeedRestart)
        return;
      if (MessageBox.Show(LocaleData.LocaleData.Translate("Text|NeedRestart"), LocaleData.LocaleData.Translate("Cap|NeedRestart"), MessageBoxButtons.YesNo) == DialogResult.Yes)
      {
        MessageBox.Show("Don't be lazy, restart it yourself! :D\nThis thing comming soon™", new NotImplementedException().ToString(), MessageBoxButtons.OK);
        PS.Halt();
      }
    }

    internal MForm()
    {
      // A blank 1×1 bitmap serves as the window icon.
      Icon = System.Drawing.Icon.FromHandle(new Bitmap(1, 1).GetHicon());
      FormBorderStyle = FormBorderStyle.Fixed3D;

      // Must be set before any parameter is created, because their constructors add controls to
      // Program.f.
      Program.f = this;
      new LParameter("CurrLang", (LParameter a) =>
      {
        // Switching language retranslates every parameter's text.
        LocaleData.LocaleData.CurrLocale = a.L.SelectedItem as string;
        Parameter.ValidateNameAll();
      }
      , LocaleData.LocaleData.LangList);
      // AssociateDotSAC starts indeterminate, and its children AddIcon and AddConfLaunch start
      // checked.
      new CBParameter("AssociateDotSAC", CheckState.Indeterminate).
      AddParams(
      new CBParameter("AddIcon", CheckState.Checked),
      new CBParameter("AddConfLaunch", CheckState.Checked),
      new CBParameter("AddCreateNew"),
      new CBParameter("AddEdit")
      );
      new BsParameter(
      System.Tuple.Create("Ok", new Action(Save) + new Action(PS.Halt)),
      System.Tuple.Create("Apply", new Action(Save))
      );
      // Runs after the parameters exist because Load looks them up by name in Parameter.All.
      Load();
      Parameter.ValidateNameAll();
      Shown += (a, b) =>
      {
        (Parameter.All["Ok"] as ButtonParameter).Button.Focus();
      };
    }
  }
}
