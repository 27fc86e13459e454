/*
 * Picks a mode from the arguments: "--find" writes every detected target and its install state to
 * a file, "--cli" installs or removes the mod for one folder and reports success through the exit
 * code and an optional log, and any other arguments open the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

static class Program {
  [STAThread]
  static int Main(string[] args) {
    if (args.Length >= 2 && args[0] == "--find") {
      var cfg = NxCfg.Load();
      // The log callback does nothing because this mode writes only the target list.
      var eng = new NxEngine(cfg, delegate { });
      var targets = eng.FindTargets();
      // One line per target with tab-separated kind, label, mod folder and "installed" or "-",
      // written as UTF-8 without a byte order mark.
      File.WriteAllText(args[1], string.Join("\n", targets.Select(x =>
        x.Kind + "\t" + x.Label + "\t" + x.ModDir + "\t" + (eng.IsInstalled(x) ? "installed" : "-"))) + "\n", new UTF8Encoding(false));
      return 0;
    }
    if (args.Length >= 3 && args[0] == "--cli") {
      var log = new StringBuilder();
      var cfg = NxCfg.Load();
      var eng = new NxEngine(cfg, delegate(string s, bool e) { log.AppendLine((e ? "ERR " : "") + s); });
      bool ok = false;
      try {
        var tg = eng.TargetFromFolder(args[2]);
        if (tg == null) log.AppendLine("ERR not an emulator folder");
        else {
          log.AppendLine("target " + tg.Kind + " " + tg.ModDir);
          // Any action word other than "install" removes the mod.
          if (args[1] == "install") ok = eng.Install(tg, true); else ok = eng.Remove(tg);
        }
      } catch (Exception ex) { log.AppendLine("ERR " + ex); }
      log.AppendLine(ok ? "OK" : "FAILED");
      // The log is saved only when a fourth argument names a file.
      if (args.Length > 3) File.WriteAllText(args[3], log.ToString(), new UTF8Encoding(false));
      return ok ? 0 : 1;
    }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new NxForm());
    return 0;
  }
}
