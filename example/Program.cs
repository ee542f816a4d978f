using System;
using System.Linq;
using System.Windows.Forms;

namespace HistoryInspectorHost
{
  /// <summary>
  /// HistoryInspectorHost.exe [--job N] [--command] [--transactions] [--edit] [x y]: starts the host
  /// with job N (default 102) as the current job, runs the command that adds its transaction layer
  /// when asked, switches the window to Transaction History when asked, starts an edit session on
  /// the sample workspace when asked, and clicks the map at pixel x, y.
  /// </summary>
  static class Program
  {
    [STAThread]
    static void Main(string[] args)
    {
      var arguments = args.ToList();
      int job = arguments.Contains("--job") ? int.Parse(arguments[arguments.IndexOf("--job") + 1]) : 102;
      var host = new Host(job);
      if (arguments.Contains("--command"))
        host.Command.OnClick();
      if (arguments.Contains("--transactions"))
        host.Find<ComboBox>("cboLayerSelection").SelectedIndex = 1;
      if (arguments.Contains("--edit"))
        host.Editor.StartEditing(host.Workspace);
      var numbers = arguments.Where(a => a.All(char.IsDigit)).Select(int.Parse).ToList();
      if (numbers.Count >= 2)
        host.Click(numbers[numbers.Count - 2], numbers[numbers.Count - 1]);
      Application.Run(host.Frame);
    }
  }
}
