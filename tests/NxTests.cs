/*
 * Runs each job through Program.Main, NxEngine or NxForm on made-up folders under a temporary
 * directory, with the search's AppData pointed there.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own root folder and its own
/// XDG_CONFIG_HOME, and Dispose deletes that whole tree, including the appdata folders the search
/// looks in.
/// </summary>
public class NxTests : IDisposable {
  static readonly NxCfg cfg = NxCfg.Load();
  /// <summary>
  /// The "N" format gives 32 hex digits with no dashes, so each instance gets a root folder that no
  /// other instance shares.
  /// </summary>
  readonly string root = Path.Combine(Path.GetTempPath(), "nxsetup-tests", Guid.NewGuid().ToString("N"));

  public NxTests() {
    Directory.CreateDirectory(root);
    // Mono takes ApplicationData from XDG_CONFIG_HOME.
    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", P("appdata"));
  }
  public void Dispose() { Directory.Delete(root, true); }

  /// <summary>
  /// Maps a spec path under root, replacing {T} with cfg.Tid and {t} with its lower-case form; with
  /// a Tid of "AB12", "x/{t}" becomes root/x/ab12.
  /// </summary>
  string P(string rel) { return Path.Combine(root, rel.Replace("{T}", cfg.Tid).Replace("{t}", cfg.Tid.ToLowerInvariant())); }
  /// <summary>
  /// Lines are joined with '|' so file contents compare against spec-style strings; ReadAllLines
  /// ignores a trailing newline.
  /// </summary>
  string Text(string rel) { return string.Join("|", File.ReadAllLines(P(rel))); }

  // Entries are split by ',': "a/" makes a folder, "a=x|y" a file with the lines x and y, where
  // '~' stands for the test's root folder.
  void Make(string spec) {
    // Entries are split on ',' before anything else, so file contents can never hold a comma.
    foreach (string e in spec.Split(',')) {
      int eq = e.IndexOf('=');
      string path = P(eq < 0 ? e : e.Substring(0, eq));
      // Only an entry without '=' that ends in '/' is a folder; one without '=' or '/' becomes an
      // empty file.
      bool dir = eq < 0 && e.EndsWith("/");
      // For files the parent folder is created, so nested paths need no separate folder entry.
      Directory.CreateDirectory(dir ? path : Path.GetDirectoryName(path));
      // "load_directory=~/mine/" is written as root/mine/, because the path is cut at the first
      // '=' only.
      if (!dir) File.WriteAllText(path, eq < 0 ? "" : e.Substring(eq + 1).Replace("|", "\n").Replace("~", root));
    }
  }

  /// <summary>
  /// Calls the assembly's entry point in-process with args as its single string-array argument and
  /// casts the result to the exit code.
  /// </summary>
  static int Run(params string[] args) { return (int)typeof(NxCfg).Assembly.EntryPoint.Invoke(null, new object[] { args }); }

  /// <summary>
  /// Each file in cfg.Files must match its listed size and lower-case hex MD5 under mod/romfs, and
  /// the text file must hold the title and credit, each ending in CRLF.
  /// </summary>
  void AssertPayload(string mod) {
    using (var md5 = MD5.Create())
      foreach (NxFile f in cfg.Files) {
        byte[] b = File.ReadAllBytes(Path.Combine(P(mod), "romfs", f.Name));
        Assert.Equal(f.Size, b.Length);
        Assert.Equal(f.Md5, BitConverter.ToString(md5.ComputeHash(b)).Replace("-", "").ToLowerInvariant());
      }
    Assert.Equal(cfg.Title + "\r\n" + cfg.Credit + "\r\n", File.ReadAllText(Path.Combine(P(mod), "arabic_abu_taltalia.txt")));
  }

  [Fact]
  public void FindListsEmulatorDataFoldersWithInstallState() {
    // Only the yuzu folder is installed before the search, so it reads "installed" while Ryujinx
    // reads "-".
    Make("appdata/yuzu/nand/,appdata/Ryujinx/Config.json={},appdata/Ryujinx/games/");
    Assert.Equal(0, Run("--cli", "install", P("appdata/yuzu")));
    Assert.Equal(0, Run("--find", P("found.txt")));
    var lines = File.ReadAllLines(P("found.txt"));
    // Each line is id, name, mod folder and state, separated by tabs; the Ryujinx folder uses the
    // lower-case title id.
    Assert.Contains("yuzu\tYuzu\t" + P("appdata/yuzu/load/{T}/Arabic") + "\tinstalled", lines);
    Assert.Contains("ryujinx\tRyujinx\t" + P("appdata/Ryujinx/mods/contents/{t}/Arabic") + "\t-", lines);
  }

  /// <summary>
  /// Each row gives the layout to build, the folder handed to the CLI and the mod folder expected;
  /// the qt-config row shows that load_directory moves the target to root/mine.
  /// </summary>
  [Theory]
  [InlineData("emu/nand/", "emu", "emu/load/{T}/Arabic")]
  [InlineData("emu/config/qt-config.ini=[UI]|load_directory\\default=false|load_directory=~/mine/", "emu", "mine/{T}/Arabic")]
  [InlineData("ryu/Config.json={},ryu/bis/", "ryu", "ryu/mods/contents/{t}/Arabic")]
  [InlineData("app/user/load/", "app", "app/user/load/{T}/Arabic")]
  [InlineData("app/portable/Config.json={},app/portable/system/", "app", "app/portable/mods/contents/{t}/Arabic")]
  [InlineData("card/atmosphere/", "card", "card/atmosphere/contents/{T}")]
  [InlineData("card/atmosphere/", "card/atmosphere", "card/atmosphere/contents/{T}")]
  [InlineData("game/game.exe,game/runtime/", "game/game.exe", "game/mods/Arabic")]
  [InlineData("game/game.exe,game/bin/,game/config/", "game/bin", "game/mods/Arabic")]
  public void CliInstallsIntoEachLayoutAndRemovesAgain(string make, string folder, string mod) {
    Make(make);
    Assert.Equal(0, Run("--cli", "install", P(folder), P("log.txt")));
    Assert.Equal("OK", File.ReadAllLines(P("log.txt")).Last());
    AssertPayload(mod);
    Assert.Equal(0, Run("--cli", "remove", P(folder)));
    Assert.False(Directory.Exists(Path.Combine(P(mod), "romfs")));
    // A memory card's title folder stays; other mod folders are pruned once empty.
    Assert.Equal(mod.StartsWith("card"), Directory.Exists(P(mod)));
  }

  [Fact]
  public void CliRefusesAFolderOfNoKnownLayout() {
    Make("plain/");
    Assert.Equal(1, Run("--cli", "install", P("plain"), P("log.txt")));
    // The log holds the error line followed by FAILED, and the exit code is 1.
    Assert.Equal("ERR not an emulator folder|FAILED", Text("log.txt"));
  }

  [Theory]
  [InlineData("", "[mods]|; added by the Arabic setup|hd_ui = off", "[mods]")]
  [InlineData("[gfx]|x = 1", "[gfx]|x = 1||[mods]|; added by the Arabic setup|hd_ui = off", "[gfx]|x = 1||[mods]")]
  [InlineData("[mods]|mine = on", "[mods]|mine = on|; added by the Arabic setup|hd_ui = off", "[mods]|mine = on")]
  [InlineData("[mods]|HD_UI = on|mine = on", "[mods]|hd_ui = off|mine = on", "[mods]|hd_ui = off|mine = on")]
  public void PortModsIniTurnsConfiguredModsOffAndBack(string before, string installed, string removed) {
    // An empty before makes no mods.ini, only the config folder.
    Make("game/game.exe,game/config/" + (before.Length > 0 ? "mods.ini=" + before : ""));
    Assert.Equal(0, Run("--cli", "install", P("game")));
    Assert.Equal(installed, Text("game/config/mods.ini"));
    Assert.Equal(0, Run("--cli", "remove", P("game")));
    // Removal drops the marker comment and the added line, but a rewritten existing entry stays as
    // hd_ui = off.
    Assert.Equal(removed, Text("game/config/mods.ini"));
  }

  [Theory]
  [InlineData("emu/config/qt-config.ini", "[System]|language_index=3|language_index\\default=true", "[System]|language_index=1|language_index\\default=false")]
  [InlineData("ryu/system/,ryu/Config.json", "{|  \"system_language\": \"Japanese\"|}", "{|  \"system_language\": \"AmericanEnglish\"|}")]
  [InlineData("game/game.exe,game/config/graphics.ini", "[ui]|language = ja ; note", "[ui]|language = English ; note")]
  public void LanguageStepSetsEnglishOnlyWhenAsked(string make, string before, string after) {
    Make(make + "=" + before);
    // The file is the last spec entry, and the folder is its first path segment.
    string file = make.Split(',').Last(), folder = file.Split('/')[0];
    var eng = new NxEngine(cfg, delegate { });
    var t = eng.TargetFromFolder(P(folder));
    // With false the language setting and the file stay as they were, and no .arabic_bak is made.
    Assert.True(eng.Install(t, false));
    Assert.Equal(before, Text(file));
    Assert.False(File.Exists(P(file + ".arabic_bak")));
    Assert.True(eng.Install(t, true));
    Assert.Equal(after, Text(file));
    // The backup keeps the first original when a later install changes the file again.
    Make(file + "=" + before + "|");
    Assert.True(eng.Install(t, true));
    Assert.Equal(before, Text(file + ".arabic_bak"));
  }

  [Fact]
  public void InstallRefusesAPayloadFileWhoseHashDiffers() {
    Make("emu/nand/,emu/load/{T}/Arabic/romfs/ui.txt=old");
    var bad = NxCfg.Load();
    // The ui.txt hash is replaced so that the payload no longer matches.
    bad.Files.First(f => f.Name == "ui.txt").Md5 = new string('0', 32);
    var eng = new NxEngine(bad, delegate { });
    Assert.False(eng.Install(eng.TargetFromFolder(P("emu")), false));
    Assert.Equal("old", Text("emu/load/{T}/Arabic/romfs/ui.txt"));
    // The failed install keeps the old file and leaves no .tmp file behind.
    Assert.False(File.Exists(P("emu/load/{T}/Arabic/romfs/ui.txt.tmp")));
  }

  /// <summary>
  /// Runs get on the form's thread through Invoke, because controls must be touched on the thread
  /// that made them.
  /// </summary>
  static T On<T>(Form f, Func<T> get) { return (T)f.Invoke(get); }
  static void Until(Func<bool> ok) {
    // Polls every 100 ms and fails after 600 checks, about one minute.
    for (int i = 0; !ok(); i++) { Assert.True(i < 600, "timed out"); Thread.Sleep(100); }
  }

  [Fact]
  public void WindowInstallsOnTheFoundEmulatorAndRemoves() {
    Make("appdata/yuzu/nand/");
    string mod = "appdata/yuzu/load/{T}/Arabic";
    NxForm form = null;
    // The form runs its own message loop on an STA thread, as WinForms requires.
    var ui = new Thread(() => { form = new NxForm(); Application.Run(form); });
    ui.SetApartmentState(ApartmentState.STA);
    ui.Start();
    // Invoke needs a created handle, so the test waits for one before any call through On.
    Until(() => form != null && form.IsHandleCreated);
    Func<string, Control> find = s => On(form, () => form.Controls.Cast<Control>().First(c => c.Text.StartsWith(s)));
    Until(() => On(form, () => form.Controls.Cast<Control>().Any(c => c.Text == "لقيته: Yuzu")));
    Button install = (Button)find("ثبّت على السويتش"), remove = (Button)find("إزالة التعريب");
    On(form, () => { install.PerformClick(); return 0; });
    // The remove button turning enabled is the sign that the install has finished.
    Until(() => On(form, () => remove.Enabled));
    AssertPayload(mod);
    On(form, () => { remove.PerformClick(); return 0; });
    Until(() => !Directory.Exists(P(mod)));
    On(form, () => { form.Close(); return 0; });
    // Closing the form ends Application.Run, so the UI thread exits and Join returns.
    ui.Join();
  }
}
