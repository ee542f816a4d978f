using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ESRI.ArcGIS.Geodatabase;
using HistoryInspectorHost;
using Npgsql;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GDBHistoryTransactionTools.Tests
{
  /// <summary>
  /// The example host with its window on screen. While it runs, message boxes are closed and their
  /// captions kept, and queued steps run one at a time, also inside modal loops (menus, boxes).
  /// </summary>
  public sealed class Ui : IDisposable
  {
    public static readonly DateTime T1 = new DateTime(2024, 3, 1, 10, 0, 0), T2 = new DateTime(2024, 3, 2, 11, 0, 0),
                                     T3 = new DateTime(2024, 3, 5, 9, 30, 0), T4 = new DateTime(2024, 3, 6, 14, 15, 0);
    public readonly Host Host;
    public readonly List<string> Boxes = new List<string>();
    private readonly ConcurrentQueue<Action> m_steps = new ConcurrentQueue<Action>();
    private volatile bool m_running = true;
    private readonly StringWriter m_out = new StringWriter();
    private readonly TextWriter m_console = Console.Out;

    public Ui(int jobID)
    {
      Host = new Host(jobID);
      Console.SetOut(m_out);
      new Thread(() =>
      {
        while (m_running)
        {
          Thread.Sleep(100);
          try { Host.Frame.BeginInvoke((Action)Tick); } catch (Exception) { }
        }
      }) { IsBackground = true }.Start();
    }

    private void Tick()
    {
      foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
      {
        Boxes.Add(box.Text);
        box.Close();
      }
      if (m_steps.TryDequeue(out Action step))
        step();
    }

    public void Later(Action step) { m_steps.Enqueue(step); }

    /// <summary>What the display drew since the last call.</summary>
    public string[] Drawn()
    {
      string[] lines = m_out.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
      m_out.GetStringBuilder().Clear();
      return lines;
    }

    public TreeView Tree => Host.Find<TreeView>("treeView1");

    public TreeNode[] Nodes(TreeNodeCollection nodes) { return nodes.Cast<TreeNode>().ToArray(); }

    public string Label(string name) { return Host.Find<Label>(name).Text; }

    /// <summary>The grid's rows as "field: previous -> new".</summary>
    public string[] Grid()
    {
      var table = (System.Data.DataTable)Host.Find<DataGrid>("dataGrid1").DataSource;
      return table.Rows.Cast<System.Data.DataRow>().Select(r => r[0] + ": " + r[1] + " -> " + r[2]).ToArray();
    }

    /// <summary>Right-clicks the node; while its menu is open, keeps which items are enabled and
    /// clicks the one given (none for -1), then closes the menu.</summary>
    public bool[] RightClick(TreeNode node, int clickItem)
    {
      var menu = (ContextMenu)Host.Window.GetType().GetField("contextMenu1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Host.Window);
      bool[] enabled = null;
      Later(() =>
      {
        enabled = menu.MenuItems.Cast<MenuItem>().Select(i => i.Enabled).ToArray();
        if (clickItem >= 0)
          menu.MenuItems[clickItem].PerformClick();
      });
      Later(() => typeof(ContextMenu).GetMethod("Hide", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(menu, null));
      Rectangle bounds = node.Bounds;
      typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                     .Invoke(Tree, new object[] { new MouseEventArgs(MouseButtons.Right, 1, bounds.X + 2, bounds.Y + 2, 0) });
      return enabled;
    }

    public void Dispose()
    {
      m_running = false;
      Console.SetOut(m_console);
      Host.Frame.Close();
    }

    /// <summary>A row of a sample table, or null.</summary>
    public static IRow Row(string table, int oid)
    {
      return new WorkspaceClass().OpenTable(table).Search(new QueryFilterClass { WhereClause = "OBJECTID = " + oid }, false).NextRow();
    }

    /// <summary>Runs SQL on the sample geodatabase.</summary>
    public static void Execute(string sql)
    {
      using (var connection = new NpgsqlConnection(WorkspaceClass.DefaultConnectionString))
      {
        connection.Open();
        new NpgsqlCommand(sql, connection).ExecuteNonQuery();
      }
    }

    /// <summary>Loads the sample geodatabase again, undoing what a test wrote.</summary>
    public static void ReloadSample()
    {
      Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.sql")));
    }
  }
}
