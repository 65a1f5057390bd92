using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FXSearch.Tests
{
  // One test a job of the helper, through Popup as Program drives it.
  public class PopupTests : IDisposable
  {
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;

    public PopupTests()
    {
      Console.SetOut(output);
      Program.TestMode = false;
    }

    public void Dispose()
    {
      Console.SetOut(console);
      Program.TestMode = false;
    }

    class TestPopup : Popup
    {
      public TextBox Box { get { return Controls.OfType<TextBox>().Single(); } }
      public ResultList List { get { return Controls.OfType<ResultList>().Single(); } }
      public string Status { get { return (string)typeof(Popup).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); } }

      public void Hotkey()
      {
        Message m = Message.Create(Handle, 0x0312, (IntPtr)0xF1, IntPtr.Zero);
        WndProc(ref m);
      }

      public void Tab(bool back)
      {
        Message m = new Message();
        ProcessCmdKey(ref m, back ? Keys.Tab | Keys.Shift : Keys.Tab);
      }

      public void Press(Keys keys)
      {
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
          .Invoke(Box, new object[] { new KeyEventArgs(keys) });
      }

      public List<string> Names()
      {
        List<string> names = new List<string>();
        for (int i = 0; i < List.Count; i++, List.MoveSel(1)) names.Add(List.Selected.E.Name);
        return names;
      }
    }

    static TestPopup Open(string effects, string state = null)
    {
      Config.Fresh(effects, state);
      TestPopup p = new TestPopup();
      p.Hotkey();
      return p;
    }

    [Fact]
    public void HotkeyShowsAndHidesThePopup()
    {
      using (TestPopup p = Open(Config.Effects))
      {
        Assert.True(p.Visible);
        p.Hotkey();
        Assert.False(p.Visible);
      }
    }

    [Theory]
    [InlineData("ctrl + shift + K", 6u, 0x4Bu)]
    [InlineData("Alt+Win+F2", 9u, 0x71u)]
    public void HotkeyTextGivesModifiersAndKey(string text, uint mods, uint vk)
    {
      object[] args = { text, 0u, 0u };
      typeof(Popup).GetMethod("ParseHotkey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
      Assert.Equal(new object[] { mods, vk }, args.Skip(1));
    }

    [Fact]
    public void TypingListsRankedMatchesOrSaysNoneMatch()
    {
      using (TestPopup p = Open(Config.Effects))
      {
        p.Box.Text = "blur";
        Assert.Equal(new[] { "Camera Blur", "Gaussian Blur" }, p.Names());
        p.Box.Text = "zzz";
        Assert.Equal(0, p.List.Count);
        Assert.Equal("No matching effects", p.EmptyText);
      }
    }

    [Fact]
    public void TabAndShiftTabMoveTheFilter()
    {
      using (TestPopup p = Open(Config.Effects))
      {
        p.Box.Text = "dis";
        Assert.Equal(3, p.List.Count);
        p.Tab(true);
        Assert.Equal(new[] { "Film Dissolve", "Cross Dissolve" }, p.Names());
        p.Tab(true);
        Assert.Equal(new[] { "DeNoise" }, p.Names());
        p.Tab(false);
        p.Tab(false);
        Assert.Equal(3, p.List.Count);
      }
    }

    [Fact]
    public void DownOnAnEmptyBoxListsRecentsThenFavorites()
    {
      using (TestPopup p = Open(Config.Effects, "fav=T:Dip to Black\nfav=V:Crop\nrecent=V:Crop\nrecent=A:DeNoise\n"))
      {
        p.Press(Keys.Down);
        Assert.Equal(new[] { "Crop", "DeNoise", "Dip to Black" }, p.Names());
      }
    }

    [Fact]
    public void CtrlDStarsTheSelectedEffect()
    {
      using (TestPopup p = Open(Config.Effects))
      {
        p.Box.Text = "crop";
        p.Press(Keys.Control | Keys.D);
        Assert.Contains("fav=V:Crop", Config.State);
        p.Press(Keys.Control | Keys.D);
        Assert.DoesNotContain("fav=", Config.State);
      }
    }

    [Fact]
    public void EnterInTestModeAppliesAndClosesOnlyWhenSet()
    {
      Program.TestMode = true;
      using (TestPopup p = Open(Config.Effects, "closeAfterApply=0\n"))
      {
        p.Box.Text = "gauss";
        p.Press(Keys.Return);
        Assert.Equal("✓ Gaussian Blur applied to 1 clip", p.Status);
        Assert.True(p.Visible);
        Assert.Contains("recent=V:Gaussian Blur", Config.State);
      }
      using (TestPopup p = Open(Config.Effects, "closeAfterApply=1\n"))
      {
        p.Box.Text = "gauss";
        p.Press(Keys.Return);
        Assert.False(p.Visible);
      }
    }

    [Fact]
    public void EnterSendsApplyToThePanelAndShowsItsAnswer()
    {
      using (TestPopup p = Open(Config.Effects, "closeAfterApply=0\n"))
      {
        p.Box.Text = "gauss";
        p.Press(Keys.Return);
        Assert.Equal("APPLY\tV\tGaussian Blur" + Environment.NewLine, output.ToString());
        Assert.Equal("Applying...", p.Status);
        p.OnHostMessage("RESULT\terr\tNo clips selected");
        Assert.Equal("No clips selected", p.Status);
        p.OnHostMessage("RESULT\tok\tlate answer");
        Assert.Equal("No clips selected", p.Status);
        p.Apply(p.List.Selected, false);
        p.OnHostMessage("RESULT\tok\tGaussian Blur applied to 2 clips");
        Assert.Equal("✓ Gaussian Blur applied to 2 clips", p.Status);
      }
    }

    [Fact]
    public void WithoutEffectsItAsksForThemAndReloadMakesThemSearchable()
    {
      using (TestPopup p = Open(null))
      {
        Assert.Equal("REFRESH" + Environment.NewLine, output.ToString());
        Assert.Equal("Loading effects...", p.Status);
        File.WriteAllText(Path.Combine(Config.Dir, "effects.txt"), "T\tCross Dissolve\n");
        p.OnHostMessage("RELOAD");
        Assert.Equal("", p.Status);
        p.Box.Text = "cross";
        Assert.Equal(new[] { "Cross Dissolve" }, p.Names());
      }
    }

    [Fact]
    public void SnapshotWritesThePicture()
    {
      Config.Fresh(Config.Effects);
      string png = Path.Combine(Config.Dir, "out.png");
      ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Popup).Assembly.Location + "\" --snapshot \"" + png + "\" blur");
      start.UseShellExecute = false;
      using (Process helper = Process.Start(start))
      {
        Assert.True(helper.WaitForExit(60000));
        Assert.Equal(0, helper.ExitCode);
      }
      Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
    }
  }
}
