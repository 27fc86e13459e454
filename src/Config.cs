/*
 * Parses the embedded manifest into settings and turns manifest file names into embedded resource
 * names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

class NxFile { public string Name, Md5; public long Size; }

class NxCfg
{
  public string Title = "", Subtitle = "", Credit = "", Brand = "سامي";
  public string Tid = "";
  public string Mod = "Arabic";
  public string Port = "";
  public string PortName = "البورت";
  public string PortLang = "";
  public List<string> Notes = new List<string>();
  public List<string> PortOff = new List<string>();
  public List<NxFile> Files = new List<NxFile>();

  public static string ResName(string file)
  {
    // Path separators become double underscores, so "data/a.bin" becomes "data__a.bin.gz".
    return file.Replace("/", "__").Replace("\\", "__") + ".gz";
  }
  public static Stream Res(string n)
  {
    var asm = System.Reflection.Assembly.GetExecutingAssembly();
    // Takes the first resource whose name matches exactly or ends with a dot and the name, so
    // names with a prefix are also found.
    var full = asm.GetManifestResourceNames().FirstOrDefault(x => x == n || x.EndsWith("." + n));
    return full == null ? null : asm.GetManifestResourceStream(full);
  }
  public static NxCfg Load()
  {
    var cfg = new NxCfg();
    string txt;
    using (var sr = new StreamReader(Res("manifest.txt"), Encoding.UTF8)) txt = sr.ReadToEnd();
    foreach (var raw in txt.Split('\n'))
    {
      // Removing a byte order mark here lets the first line's key still match.
      var l = raw.Trim('\r', ' ', '\uFEFF');
      int eq = l.IndexOf('=');
      // An empty line has no '=' and is skipped before l[0] is read; the line is split at its
      // first '=', so values may contain '='.
      if (eq < 0 || l[0] == '#') continue;
      string k = l.Substring(0, eq), v = l.Substring(eq + 1);
      // Unknown keys are ignored, a repeated single-value key keeps its last value, and note and
      // portoff keep adding entries.
      switch (k)
      {
        case "title": cfg.Title = v; break;
        case "subtitle": cfg.Subtitle = v; break;
        case "credit": cfg.Credit = v; break;
        case "brand": cfg.Brand = v; break;
        case "tid": cfg.Tid = v.ToUpperInvariant(); break;
        case "mod": cfg.Mod = v; break;
        case "note": cfg.Notes.Add(v); break;
        case "port": cfg.Port = v; break;
        case "portname": cfg.PortName = v; break;
        case "portlang": cfg.PortLang = v; break;
        case "portoff": cfg.PortOff.Add(v); break;
        case "file":
          var p = v.Split('|');
          // Expects "name|md5|size"; fewer than three parts or a size that is not a number throws,
          // which stops the whole load.
          cfg.Files.Add(new NxFile { Name = p[0], Md5 = p[1], Size = long.Parse(p[2]) });
          break;
      }
    }
    return cfg;
  }
}
