using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FXSearch
{
  internal static class Program
  {
    public static bool TestMode;

    [STAThread]
    static void Main(string[] args)
    {
      TestMode = args.Contains("--test");
      int snap = Array.IndexOf(args, "--snapshot");
      if (snap >= 0 && snap + 2 < args.Length)
      {
        new Popup().Snapshot(args[snap + 1], args[snap + 2]);
        return;
      }

      Popup popup = new Popup();
      _ = popup.Handle;
      Thread reader = new Thread(() =>
      {
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
          string msg = line;
          popup.BeginInvoke((Action)(() => popup.OnHostMessage(msg)));
        }
      });
      reader.IsBackground = true;
      reader.Start();
      Application.Run();
    }

    public static void Send(string line)
    {
      Console.Out.WriteLine(line);
      Console.Out.Flush();
    }
  }
}
