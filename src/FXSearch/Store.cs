using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FXSearch
{
  internal static class Store
  {
    public static List<Effect> Effects { get; private set; } = new List<Effect>();
    public static List<string> Favs { get; private set; } = new List<string>();
    public static List<string> Recent { get; private set; } = new List<string>();
    public static string Hotkey { get; private set; } = "Ctrl+Space";
    public static bool CloseAfterApply { get; private set; } = true;

    static DateTime effectsTime;
    static DateTime stateTime;

    static string Dir
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FXSearch"); }
    }

    static string EffectsFile { get { return Path.Combine(Dir, "effects.txt"); } }
    static string StateFile { get { return Path.Combine(Dir, "state.txt"); } }

    public static void LoadEffects(bool force)
    {
      string file = EffectsFile;
      DateTime t = File.GetLastWriteTimeUtc(file);
      if (!force && t == effectsTime) return;
      effectsTime = t;
      List<Effect> list = new List<Effect>();
      if (File.Exists(file))
      {
        foreach (string line in File.ReadAllLines(file))
        {
          string[] p = line.Split('\t');
          if (p.Length >= 2 && p[1].Trim().Length > 0) list.Add(new Effect(p[0].Trim(), p[1].Trim()));
        }
      }
      Effects = list;
    }

    public static void LoadState()
    {
      string file = StateFile;
      DateTime t = File.GetLastWriteTimeUtc(file);
      if (t == stateTime) return;
      stateTime = t;
      Hotkey = "Ctrl+Space";
      CloseAfterApply = true;
      Favs = new List<string>();
      Recent = new List<string>();
      if (!File.Exists(file)) return;
      foreach (string line in File.ReadAllLines(file))
      {
        int eq = line.IndexOf('=');
        if (eq < 0) continue;
        string k = line.Substring(0, eq).Trim();
        string v = line.Substring(eq + 1).Trim();
        if (k == "hotkey" && v.Length > 0) Hotkey = v;
        else if (k == "closeAfterApply") CloseAfterApply = v != "0";
        else if (k == "fav" && !Favs.Contains(v)) Favs.Add(v);
        else if (k == "recent" && Recent.Count < 10 && !Recent.Contains(v)) Recent.Add(v);
      }
    }

    public static bool IsFav(string key) { return Favs.Contains(key); }

    public static void ToggleFav(string key)
    {
      if (!Favs.Remove(key)) Favs.Add(key);
      Save();
    }

    public static void PushRecent(string key)
    {
      Recent.Remove(key);
      Recent.Insert(0, key);
      if (Recent.Count > 10) Recent.RemoveRange(10, Recent.Count - 10);
      Save();
    }

    static void Save()
    {
      List<string> lines = new List<string> { "hotkey=" + Hotkey, "closeAfterApply=" + (CloseAfterApply ? "1" : "0") };
      lines.AddRange(Favs.Select(f => "fav=" + f));
      lines.AddRange(Recent.Select(r => "recent=" + r));
      Directory.CreateDirectory(Dir);
      File.WriteAllLines(StateFile, lines);
      stateTime = File.GetLastWriteTimeUtc(StateFile);
    }
  }
}
