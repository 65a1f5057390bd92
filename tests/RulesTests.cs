using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FXSearch.Tests
{
  public class MatcherTests
  {
    static string[] Names(List<Row> rows) { return rows.Select(r => r.E.Name).ToArray(); }

    [Fact]
    public void RanksStartThenWordStartThenContiguousThenScatteredShorterFirst()
    {
      Config.Fresh("V\tBlue Ramp\nV\tDeblurring Pass\nV\tGaussian Blur\nV\tCrop\nV\tBlurred Edges Glow\nV\tCamera Blur\n");
      Assert.Equal(new[] { "Blurred Edges Glow", "Camera Blur", "Gaussian Blur", "Deblurring Pass", "Blue Ramp" },
        Names(Matcher.Search("BLUR", "all")));
    }

    [Fact]
    public void MatchedPositionsSkipSpacesInQueryAndName()
    {
      Config.Fresh("V\tGaussian Blur\n");
      Assert.Equal(new[] { 6, 7, 9, 10 }, Matcher.Search("an bl", "all").Single().Hits);
      Assert.Equal(new[] { 0, 1, 2, 3, 4, 9, 10 }, Matcher.Search("Gauss BL", "all").Single().Hits);
    }

    [Fact]
    public void FiltersKeepOneTypeOrTheFavorites()
    {
      Config.Fresh(Config.Effects, "fav=T:Film Dissolve\n");
      Assert.Equal(new[] { "Dip to Black", "Film Dissolve", "Cross Dissolve" }, Names(Matcher.Search("", "T")));
      Assert.Equal(new[] { "Film Dissolve" }, Names(Matcher.Search("dis", "fav")));
      Assert.Equal(new[] { "DeNoise" }, Names(Matcher.Search("dis", "A")));
      Assert.Equal(10, Matcher.Search(" ", "all").Count);
    }

    [Fact]
    public void QuickListsRecentsThenNewFavoritesWithinTheFilterSkippingGoneEffects()
    {
      Config.Fresh(Config.Effects, "fav=A:DeNoise\nfav=T:Cross Dissolve\nrecent=V:Crop\nrecent=V:Gone\nrecent=A:DeNoise\n");
      Assert.Equal(new[] { "Crop", "DeNoise", "Cross Dissolve" }, Names(Matcher.Quick("all")));
      Assert.Equal(new[] { "DeNoise", "Cross Dissolve" }, Names(Matcher.Quick("fav")));
      Assert.Equal(new[] { "Crop" }, Names(Matcher.Quick("V")));
    }
  }

  public class StoreTests
  {
    [Fact]
    public void EffectsAreReadInFileOrderAndReloadedWhenTheFileChanges()
    {
      Config.Fresh("V\tCrop\nnot an effect\n\nT\tPush\n");
      Assert.Equal(new[] { "V:Crop", "T:Push" }, Store.Effects.Select(e => e.Key));
      List<Effect> loaded = Store.Effects;
      Store.LoadEffects(false);
      Assert.Same(loaded, Store.Effects);
      Config.Touch("effects.txt", "A\tDeNoise\n");
      Store.LoadEffects(false);
      Assert.Equal(new[] { "A:DeNoise" }, Store.Effects.Select(e => e.Key));
      File.Delete(Path.Combine(Config.Dir, "effects.txt"));
      Store.LoadEffects(true);
      Assert.Empty(Store.Effects);
    }

    [Fact]
    public void StateHasDefaultsAndFollowsEditsToTheFile()
    {
      Config.Fresh(Config.Effects);
      Assert.Equal("Ctrl+Space", Store.Hotkey);
      Assert.True(Store.CloseAfterApply);
      Config.Touch("state.txt", "hotkey=Alt+F2\ncloseAfterApply=0\nfav=V:Crop\n" +
        string.Concat(Enumerable.Range(1, 12).Select(i => "recent=V:E" + i + "\n")));
      Store.LoadState();
      Assert.Equal("Alt+F2", Store.Hotkey);
      Assert.False(Store.CloseAfterApply);
      Assert.True(Store.IsFav("V:Crop"));
      Assert.Equal(10, Store.Recent.Count);
    }

    [Fact]
    public void FavoritesAndRecentsAreSavedAtOnce()
    {
      Config.Fresh(Config.Effects, "hotkey=Alt+F2\ncloseAfterApply=0\n");
      for (int i = 1; i <= 11; i++) Store.PushRecent("V:E" + i);
      Store.PushRecent("V:E5");
      Store.ToggleFav("V:Crop");
      Store.ToggleFav("A:DeNoise");
      Store.ToggleFav("V:Crop");
      string[] lines = File.ReadAllLines(Path.Combine(Config.Dir, "state.txt"));
      Assert.Equal(new[] { "hotkey=Alt+F2", "closeAfterApply=0", "fav=A:DeNoise", "recent=V:E5", "recent=V:E11" }, lines.Take(5));
      Assert.Equal(13, lines.Length);
      Assert.Equal("recent=V:E2", lines.Last());
    }
  }
}
