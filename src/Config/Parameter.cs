/*
 * Builds a tree of window options on `Program.f`. Each option registers itself by name in `All`,
 * where a later option with the same name replaces the earlier one. `ValidateNameAll` first sets
 * every option's `Text` from its translated `Name`. It then lays out the root options top to
 * bottom, tracks the widest right edge, and sizes the form to fit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using PS = PABCSystem.PABCSystem;

namespace Config
{
  public abstract class Parameter
  {
    internal static Dictionary<string, Parameter> All = new Dictionary<string, Parameter>(); // the last window's options by name, in the order they were made

    internal Parameter Parent;
    internal List<Parameter> SubPar = new List<Parameter>();
    internal string Name, Text;
    internal Action SubParStateChanged;

    internal virtual bool GetCBChecked()
    {
      return false;
    }

    /// <summary>
    /// Returns `this`, so a whole subtree can be written as nested constructor calls.
    /// </summary>
    internal Parameter AddParams(params Parameter[] Params)
    {
      foreach (var a in Params)
      {
        a.Parent = this;
        SubPar.Add(a);
      }
      return this;
    }

    internal virtual void SetVis(bool val)
    {
      foreach (var a in SubPar)
        a.SetVis(val);
    }

    /// <summary>
    /// Each override places its control at x,y, moves y below that control, and raises maxw to the
    /// control's right edge.
    /// </summary>
    internal abstract void ValidatePos(int x, ref int y, ref int maxw);

    internal virtual void ValidateName()
    {
      Text = LocaleData.LocaleData.Translate(Name);
    }

    internal static void ValidatePosAll()
    {
      int y = 10, maxw = 0;
      // Only root options are started here; child options can be placed only through their
      // parent's `ValidatePos`.
      foreach (var a in All.Values.Where(a => a.Parent == null))
        a.ValidatePos(10, ref y, ref maxw);
      // BsParameter puts its buttons 40 above the bottom edge: this leaves them under the last option
      Program.f.Size = new Size(maxw + 30, y + 45);
    }

    internal static void ValidateNameAll()
    {
      foreach (var a in All.Values)
        a.ValidateName();
      ValidatePosAll();
    }

    internal Parameter(string Name)
    {
      this.Name = Name;
      // This runs before the subclass constructor body, so the option is already in `All` while
      // its control does not yet exist.
      All[Name] = this;
    }
  }

  public class LParameter : Parameter
  {
    internal ComboBox L;

    internal override void ValidatePos(int x, ref int y, ref int maxw)
    {
      L.Location = new Point(x, y);
      // Leaves a 5-pixel gap: a 21-pixel-high list at y=10 moves the next option to y=36.
      y += L.Height + 5;
      maxw = PS.Max(maxw, L.Left + L.Width);
    }

    internal LParameter(string Name, Action<LParameter> Changed, params string[] Items) : base(Name)
    {
      // `Program.f` must be assigned before any option is constructed.
      Program.f.Controls.Add(L = new ComboBox());
      // Only listed items can be chosen; typing is not allowed.
      L.DropDownStyle = ComboBoxStyle.DropDownList;
      L.Items.AddRange(Items);
      // This also fires when `SelectedItem` is set in code, not only when the user picks an item.
      L.SelectedIndexChanged += (a, b) => Changed(this);
    }
  }
}
