using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FXSearch.Tests
{
  // Points Store at a new FXSearch folder (Mono's ApplicationData follows XDG_CONFIG_HOME).
  static class Config
  {
    public static string Dir;
    static string home;

    public static void Fresh(string effects, string state = null)
    {
      if (home != null) Directory.Delete(home, true);
      home = Path.Combine(Path.GetTempPath(), "fxsearch-" + Guid.NewGuid().ToString("N"));
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
      Dir = Path.Combine(home, "FXSearch");
      Directory.CreateDirectory(Dir);
      if (effects != null) File.WriteAllText(Path.Combine(Dir, "effects.txt"), effects);
      File.WriteAllText(Path.Combine(Dir, "state.txt"), state ?? "");
      Store.LoadEffects(true);
      Store.LoadState();
    }

    public static string State { get { return File.ReadAllText(Path.Combine(Dir, "state.txt")); } }

    public static void Touch(string file, string text)
    {
      Thread.Sleep(20);
      File.WriteAllText(Path.Combine(Dir, file), text);
    }

    public const string Effects =
      "V\tGaussian Blur\nV\tCamera Blur\nV\tLumetri Color\nV\tUnsharp Mask\nV\tCrop\n" +
      "A\tDeNoise\nA\tStudio Reverb\nT\tCross Dissolve\nT\tDip to Black\nT\tFilm Dissolve\n";
  }
}
