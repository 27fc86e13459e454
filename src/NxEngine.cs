/*
 * Finds the places on this computer where the translation can go, then installs or removes it
 * there. Detection turns a chosen folder, a shortcut target or a scanned executable into an
 * NxTarget. Its Kind picks one of four layouts: two kinds of emulator data folder, a memory card
 * root, or a port root. Its ModDir is built from the NxCfg held in C. Install streams each gzip
 * resource into a .tmp file under the target's RomfsDir, checks the file's MD5, swaps it in and
 * writes a marker file, then edits the port's ini files or the emulator's language setting. Remove
 * deletes the same file list, undoes the port ini change and prunes folders left empty, reporting
 * through LogFn and Progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

/// <summary>
/// المنطق المشترك لتثبيت التعريب على البورتات والمحاكيات وبطاقات ذاكرة سويتش.
/// </summary>
class NxEngine
{
    /// <summary>
    /// Receives each message with true for errors; Log calls it with no null check, so the
    /// constructor must be given a non-null delegate.
    /// </summary>
    public Action<string, bool> LogFn;    // (نص, خطأ؟)
    /// <summary>
    /// Defaults to a no-op so Install and Remove can report without checking; Install sends 0–95
    /// while copying and 100 at the end.
    /// </summary>
    public Action<int> Progress = x => { };

    /// <summary>
    /// File name of the marker that Install writes into ModDir with the title and credit lines;
    /// Remove deletes it.
    /// </summary>
    const string Marker = "arabic_abu_taltalia.txt";
    /// <summary>
    /// Lowercase substrings tested with Contains against lowercased executable names, AppData
    /// folder names and process names, so a hit anywhere in a name counts.
    /// </summary>
    static readonly string[] EmuWords = { "eden", "yuzu", "citron", "sudachi", "suyu", "torzu", "ryujinx", "ryubing", "kenji" };
    /// <summary>
    /// Folder names the recursive scan never enters, compared ignoring case; names starting with a
    /// dot are skipped separately where the scan runs.
    /// </summary>
    static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "Windows","$Recycle.Bin","System Volume Information","ProgramData","Recovery","$WinREAgent","node_modules",".git",
        "Program Files (x86)","Microsoft","Packages","WindowsApps","steamapps" };

    /// <summary>
    /// Every target path, file list and port setting is read from here at call time, so a target's
    /// ModDir reflects C as it was when that target was built.
    /// </summary>
    public NxCfg C;

    public NxEngine(NxCfg c, Action<string, bool> log) { C = c; LogFn = log; }
    void Log(string m, bool err = false) { LogFn(m, err); }

    /// <summary>
    /// Roaming application data folder, looked up again on every access.
    /// </summary>
    static string AppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }

    // ---------------- اكتشاف المنصات الذكي ----------------

    public static bool IsEmuExe(string path)
    {
        // The name is lowercased once so the substring tests below ignore case.
        string n = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        if (!EmuWords.Any(w => n.Contains(w))) return false;
        // Drops helper programs: a file named like "word_setup.exe" or "word-updater.exe" passes
        // the word test but is rejected here.
        return !(n.Contains("setup") || n.Contains("install") || n.Contains("unins") || n.Contains("update"));
    }
    /// <summary>
    /// Capitalises the last path segment for display, e.g. "C:\emu\data\" gives "Data"; for a drive
    /// root such as "D:\" the segment is empty and the folder is returned unchanged.
    /// </summary>
    static string Nice(string folder) { string b = Path.GetFileName(folder.TrimEnd('\\', '/')); return b.Length > 0 ? char.ToUpperInvariant(b[0]) + b.Substring(1) : folder; }

    /// <summary>يتعرف على مجلدات بيانات المحاكيات</summary>
    static bool IsYuzuData(string d)
    {
        // A Config.json in the folder rules this layout out, so a folder that fits both layouts is
        // classed only by IsRyuData.
        return Directory.Exists(d) &&
            (Directory.Exists(Path.Combine(d, "nand")) || File.Exists(Path.Combine(d, "config", "qt-config.ini")) || Directory.Exists(Path.Combine(d, "load")))
            && !File.Exists(Path.Combine(d, "Config.json"));
    }
    /// <summary>
    /// Needs Config.json plus at least one of four subfolders, so a folder holding only Config.json
    /// does not qualify.
    /// </summary>
    static bool IsRyuData(string d)
    {
        return Directory.Exists(d) && File.Exists(Path.Combine(d, "Config.json")) &&
            (Directory.Exists(Path.Combine(d, "system")) || Directory.Exists(Path.Combine(d, "mods")) || Directory.Exists(Path.Combine(d, "games")) || Directory.Exists(Path.Combine(d, "bis")));
    }

    /// <summary>
    /// Returns the folder the emulator loads mods from: the custom path from its ini when that is
    /// turned on and absolute, otherwise data\load.
    /// </summary>
    string YuzuLoadDir(string data)
    {
        // مجلد التعديلات الفعلي من إعدادات المحاكي نفسه (قد يكون تم تغييره في الإعدادات)
        string ini = Path.Combine(data, "config", "qt-config.ini");
        string custom = null;
        // Starts true, so an ini with no default flag line keeps the standard load folder.
        bool useDefault = true;
        try
        {
            if (File.Exists(ini))
            {
                // Lines are scanned without regard to section and later matches overwrite earlier
                // ones, so the last occurrence of each key wins.
                foreach (string line in File.ReadAllLines(ini, Encoding.UTF8))
                {
                    // In this verbatim pattern the doubled backslash matches one literal backslash
                    // in the key name.
                    var def = Regex.Match(line, @"^\s*load_directory\\default\s*=\s*(\w+)");
                    if (def.Success) useDefault = def.Groups[1].Value.ToLowerInvariant() == "true";
                    // Does not match the "\default" line, because only spaces and '=' may follow
                    // the key here.
                    var m = Regex.Match(line, @"^\s*load_directory\s*=\s*(.+?)\s*$");
                    // Quotes are stripped and forward slashes converted, e.g. "C:/mods/" becomes
                    // C:\mods\ and is trimmed to C:\mods below.
                    if (m.Success) custom = m.Groups[1].Value.Trim('"').Replace('/', '\\');
                }
            }
        }
        catch { }
        // The custom folder is used only when the default flag was explicitly not "true" and a
        // value was found.
        if (!useDefault && !string.IsNullOrEmpty(custom))
        {
            // A relative path falls through to the default, and an exception from a malformed path
            // is swallowed with the same result.
            try { if (Path.IsPathRooted(custom)) return custom.TrimEnd('\\'); } catch { }
        }
        return Path.Combine(data, "load");
    }

    NxTarget Yuzu(string data, string label)
    {
        return new NxTarget { Kind = "yuzu", Label = label, DataDir = data,
            ModDir = Path.Combine(YuzuLoadDir(data), C.Tid, C.Mod) };
    }
    NxTarget Ryu(string data, string label)
    {
        return new NxTarget { Kind = "ryujinx", Label = label, DataDir = data,
            ModDir = Path.Combine(data, "mods", "contents", C.Tid.ToLowerInvariant(), C.Mod) };
    }
    NxTarget Sd(string root)
    {
        return new NxTarget { Kind = "sd", Label = "بطاقة ذاكرة جهاز سويتش (Atmosphere) — " + root, DataDir = root,
            ModDir = Path.Combine(root, "atmosphere", "contents", C.Tid) };
    }
    /// <summary>
    /// Port mods live in root\mods\C.Mod and the label joins the configured port name with the
    /// folder name.
    /// </summary>
    NxTarget PortT(string root) { return new NxTarget { Kind = "port", Label = C.PortName + " — " + Nice(root), DataDir = root, ModDir = Path.Combine(root, "mods", C.Mod) }; }

    /// <summary>جذر البورت إذا كان المجلد يبدو كذلك، وإلا فارغ</summary>
    string PortRoot(string dir)
    {
        // With no port executable configured, port detection is turned off.
        if (C.Port.Length == 0) return null;
        // Checks the folder and at most two of its parents, e.g. for root\bin\x it tries x, then
        // bin, then root.
        for (int up = 0; up < 3 && dir != null; up++)
        {
            try
            {
                // The executable alone is not enough; one of four sibling folders must also exist.
                if (File.Exists(Path.Combine(dir, C.Port)) && new[] { "config", "targets", "runtime", "mods" }.Any(x => Directory.Exists(Path.Combine(dir, x))))
                    return dir.TrimEnd('\\');
            }
            catch { }
            // GetDirectoryName returns null at a drive root, which ends the loop early.
            dir = Path.GetDirectoryName(dir);
        }
        return null;
    }

    bool IsPortExe(string path)
    {
        if (C.Port.Length == 0) return false;
        // Both names drop their extension so only the stems are compared.
        string want = Path.GetFileNameWithoutExtension(C.Port), got = Path.GetFileNameWithoutExtension(path);
        // Prefix match: with C.Port "game.exe", "GameLauncher.exe" also counts as the port.
        return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && got.StartsWith(want, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>يحوّل مجلداً (محمولاً أو مجلد البيانات أو مجلد اللعبة) إلى هدف تثبيت</summary>
    public NxTarget TargetFromFolder(string f)
    {
        // Each test below returns on its first match, so the order sets priority: port, memory
        // card, portable data, plain data, then folders named by convention.
        if (string.IsNullOrEmpty(f)) return null;
        // A picked port executable is replaced by its folder before the folder tests.
        if (File.Exists(f) && IsPortExe(f)) f = Path.GetDirectoryName(f);
        if (!Directory.Exists(f)) return null;
        f = f.TrimEnd('\\');
        string pr = PortRoot(f);
        if (pr != null) return PortT(pr);
        // Accepts either a card root that holds an atmosphere folder, or the atmosphere folder
        // itself, whose parent becomes the root.
        if (Directory.Exists(Path.Combine(f, "atmosphere"))) return Sd(f);
        if (Path.GetFileName(f).Equals("atmosphere", StringComparison.OrdinalIgnoreCase)) return Sd(Path.GetDirectoryName(f));
        // Portable layouts keep their data in a "user" or "portable" subfolder, so these are tried
        // before treating f itself as data.
        if (IsYuzuData(Path.Combine(f, "user"))) return Yuzu(Path.Combine(f, "user"), Nice(f) + " (نسخة محمولة)");
        if (IsRyuData(Path.Combine(f, "portable"))) return Ryu(Path.Combine(f, "portable"), Nice(f) + " (نسخة محمولة)");
        if (IsRyuData(f)) return Ryu(f, Nice(f));
        if (IsYuzuData(f)) return Yuzu(f, Nice(f));
        // A folder named "load" is taken as the mod root directly, and the custom load_directory
        // in the ini is not consulted.
        if (Path.GetFileName(f).Equals("load", StringComparison.OrdinalIgnoreCase)) return new NxTarget { Kind = "yuzu", Label = Nice(Path.GetDirectoryName(f)), DataDir = Path.GetDirectoryName(f), ModDir = Path.Combine(f, C.Tid, C.Mod) };
        // A folder named "mods" makes its parent the data folder without any IsRyuData check.
        if (Path.GetFileName(f).Equals("mods", StringComparison.OrdinalIgnoreCase)) return Ryu(Path.GetDirectoryName(f), Nice(Path.GetDirectoryName(f)));
        // مجلد محمول: فيه تطبيق + مجلد بيانات بجانبه
        string[] exes;
        // An unreadable folder is treated as having no executables, so the method returns null.
        try { exes = Directory.GetFiles(f, "*.exe"); } catch { exes = new string[0]; }
        foreach (string exe in exes.Where(IsEmuExe))
        {
            string name = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
            // These three name fragments send the target to the fixed AppData subfolder named
            // here, on the first matching executable.
            if (name.Contains("ryujinx") || name.Contains("ryubing") || name.Contains("kenji"))
            {
                return Ryu(Path.Combine(AppData, "Ryujinx"), "Ryujinx");
            }
            // For other names each matching word is tried as an AppData subfolder; if none holds
            // valid data, the loop moves on to the next executable.
            foreach (string w in EmuWords)
                if (name.Contains(w))
                {
                    string pd = Path.Combine(AppData, w);
                    if (IsYuzuData(pd)) return Yuzu(pd, Nice(pd));
                }
        }
        // Null tells the caller the folder matched no known layout.
        return null;
    }

    // ---------------- اكتشاف تلقائي شامل ----------------

    /// <summary>يبحث عن كل منصات اللعب الموجودة على الجهاز (ويندوز)</summary>
    public List<NxTarget> FindTargets()
    {
        // Targets are collected in four passes and deduplicated by ModDir at the end, so when two
        // passes find the same place the first one found is kept.
        var found = new List<NxTarget>();

        // 1) مجلدات البيانات المعروفة في AppData
        try
        {
            // Only direct children of AppData are checked; the IsRyuData test ignores the folder's
            // name, while the other layout also needs an emulator word in it.
            foreach (string d in Directory.GetDirectories(AppData))
            {
                if (IsRyuData(d)) { found.Add(Ryu(d, Nice(d))); continue; }
                if (EmuWords.Any(w => Path.GetFileName(d).ToLowerInvariant().Contains(w)) && IsYuzuData(d))
                    found.Add(Yuzu(d, Nice(d)));
            }
        }
        catch { }

        // 2) من اختصارات سطح المكتب وقوائم "ابدأ"
        var exeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both sets ignore case, so folders reached by several shortcuts or scans are counted
        // once.
        var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string lnk in Shortcuts())
        {
            string t = LinkTarget(lnk);
            // Shortcuts with no target, or pointing at a missing file, are skipped.
            if (t == null || !File.Exists(t)) continue;
            if (IsEmuExe(t)) exeDirs.Add(Path.GetDirectoryName(t));
            if (IsPortExe(t)) { string pr = PortRoot(Path.GetDirectoryName(t)); if (pr != null) ports.Add(pr); }
        }

        // 3) مسح مجلدات المستخدم والديسكات المشهورة
        Action<string, int> scan = null;
        // Declared null first so the lambda can call itself; depth counts the levels still allowed
        // below dir, e.g. depth 4 visits dir and four levels beneath it.
        scan = (dir, depth) =>
        {
            string[] files;
            // A folder that cannot be listed ends that branch silently.
            try { files = Directory.GetFiles(dir, "*.exe"); } catch { return; }
            if (files.Any(IsEmuExe)) exeDirs.Add(dir);
            if (files.Any(IsPortExe)) { var pr = PortRoot(dir); if (pr != null) ports.Add(pr); }
            // At depth 0 the folder's own executables are checked but its subfolders are not
            // entered.
            if (depth <= 0) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); } catch { return; }
            foreach (string s in subs)
            {
                string nm = Path.GetFileName(s);
                if (Skip.Contains(nm) || nm.StartsWith(".")) continue;
                scan(s, depth - 1);
            }
        };
        string profile = Environment.GetEnvironmentVariable("USERPROFILE");
        // Subfolders that do not exist simply fail to list and are skipped.
        if (profile != null)
            foreach (string sub in new[] { "Desktop", "Downloads", "Documents", @"OneDrive\Desktop", @"OneDrive\سطح المكتب", "Games" })
                scan(Path.Combine(profile, sub), 4);
        try
        {
            // Desktop and Documents are looked up again through the shell paths, which can differ
            // from the profile paths; repeats only re-add entries to the sets.
            string[] locs = { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
            foreach (string l in locs) if (!string.IsNullOrEmpty(l)) scan(l, 4);
        }
        catch { }
        // Extra search for the port inside well-known parents, entering only folders whose names
        // contain "recomp", "witch" or the port's executable stem.
        if (C.Port.Length > 0)
        {
            foreach (string parent in new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppData,
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
            {
                try
                {
                    foreach (string d in Directory.GetDirectories(parent))
                    {
                        string lo = Path.GetFileName(d).ToLowerInvariant();
                        if (lo.Contains("recomp") || lo.Contains("witch") || lo.Contains(Path.GetFileNameWithoutExtension(C.Port).ToLowerInvariant()))
                            scan(d, 4);
                    }
                }
                catch { }
            }
        }
        // Installed emulators under Program Files and local AppData are scanned two levels deep.
        foreach (string parent in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
        {
            try { foreach (string d in Directory.GetDirectories(parent)) if (EmuWords.Any(w => Path.GetFileName(d).ToLowerInvariant().Contains(w))) scan(d, 2); }
            catch { }
        }
        foreach (var drv in DriveInfo.GetDrives())
        {
            // Every ready fixed drive is walked from its root to depth 3; Skip keeps the system
            // folders out.
            try { if (drv.DriveType == DriveType.Fixed && drv.IsReady) scan(drv.RootDirectory.FullName, 3); } catch { }
        }

        // Ports are added before emulator folders, so they are kept if the dedupe meets a clash.
        foreach (string p in ports) found.Add(PortT(p));
        // An executable folder yields a target only when it holds portable data beside it; data in
        // AppData was already handled in pass 1.
        foreach (string ed in exeDirs)
        {
            string d = Path.Combine(ed, "user");
            if (IsYuzuData(d)) found.Add(Yuzu(d, Nice(ed) + " (نسخة محمولة)"));
            else if (IsRyuData(Path.Combine(ed, "portable"))) found.Add(Ryu(Path.Combine(ed, "portable"), Nice(ed) + " (نسخة محمولة)"));
        }

        // 4) بطاقات الذاكرة
        foreach (var drv in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready removable drives that have an atmosphere folder at their root count
                // as memory cards.
                if (drv.DriveType == DriveType.Removable && drv.IsReady && Directory.Exists(Path.Combine(drv.RootDirectory.FullName, "atmosphere")))
                    found.Add(Sd(drv.RootDirectory.FullName.TrimEnd('\\')));
            }
            catch { }
        }
        // إزالة التكرار
        return found.GroupBy(t => t.ModDir.ToLowerInvariant()).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Reads a .lnk target through the WScript.Shell COM object by late binding; any failure,
    /// including a missing ProgID, returns null.
    /// </summary>
    static string LinkTarget(string lnk)
    {
        try
        {
            // The COM object is created on the first call and reused for later calls.
            if (shell == null) shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object s = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            return (string)s.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, s, null);
        }
        catch { return null; }
    }
    static object shell = null;

    /// <summary>
    /// Lazy iterator over every .lnk under the user and all-users desktop and Start menu Programs
    /// folders.
    /// </summary>
    static IEnumerable<string> Shortcuts()
    {
        var roots = new List<string>();
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms));
        foreach (string r in roots)
        {
            string[] fs;
            // An exception while listing a root, at any depth, skips that whole root.
            try { fs = Directory.GetFiles(r, "*.lnk", SearchOption.AllDirectories); } catch { continue; }
            foreach (string f in fs) yield return f;
        }
    }

    // ---------------- التثبيت والإزالة ----------------

    static string Rel(NxFile f) { return f.Name.Replace('/', '\\'); }

    public bool IsInstalled(NxTarget t)
    {
        // Counts as installed only when every file exists with exactly the expected size; hashes
        // are not checked, and an empty file list gives true.
        return C.Files.All(f =>
        {
            string p = Path.Combine(t.RomfsDir, Rel(f));
            return File.Exists(p) && new FileInfo(p).Length == f.Size;
        });
    }

    /// <summary>
    /// e.g. bytes 0x0A 0xFF become "0aff", the same lowercase form as f.Md5.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

    public bool Install(NxTarget t, bool setLanguage)
    {
        // Needs the payload plus 32 MiB of room, e.g. a 100 MiB payload needs 132 MiB; the message
        // shows total shifted right by 20, in MiB.
        long total = C.Files.Sum(f => f.Size) + 32 * 1024 * 1024;
        try
        {
            // If the drive cannot be queried, the space check is skipped and copying goes ahead.
            long free = new DriveInfo(Path.GetPathRoot(t.ModDir)).AvailableFreeSpace;
            if (free < total) { Log("المساحة الفارغة في القرص لا تكفي (تحتاج تقريباً " + (total >> 20) + " ميجابايت).", true); return false; }
        }
        catch { }
        Directory.CreateDirectory(t.RomfsDir);
        // done accumulates across all files, so progress spans the whole payload rather than
        // restarting for each file.
        long all = C.Files.Sum(f => f.Size), done = 0;
        foreach (NxFile f in C.Files)
        {
            string dest = Path.Combine(t.RomfsDir, Rel(f));
            // Writing to a .tmp beside the destination means a failed or mismatched copy never
            // replaces a file that is already there.
            string tmp = dest + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            using (Stream src = NxCfg.Res(NxCfg.ResName(f.Name)))
            {
                // A missing resource stops the install; files already copied stay in place.
                if (src == null) { Log("ملف ناقص داخل المثبّت: " + f.Name, true); return false; }
                using (var gz = new GZipStream(src, CompressionMode.Decompress))
                using (var io = File.Create(tmp))
                using (var md5 = MD5.Create())
                {
                    var buf = new byte[4 * 1024 * 1024]; int r;
                    while ((r = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        io.Write(buf, 0, r);
                        // The hash is taken over the decompressed bytes as they are written, so no
                        // second read is needed.
                        md5.TransformBlock(buf, 0, r, null, 0);
                        done += r;
                        // Scaled to 95, e.g. 50 MiB done of 200 MiB gives 23; Progress(100) is
                        // sent only after the settings step.
                        Progress((int)(95 * done / all));
                    }
                    // Finishing with an empty block completes the hash over everything passed to
                    // TransformBlock.
                    md5.TransformFinalBlock(buf, 0, 0);
                    // The comparison is exact text, so f.Md5 must be lowercase hex with no
                    // separators.
                    if (Hex(md5.Hash) != f.Md5)
                    {
                        // The stream is closed first because File.Create still holds the temp file
                        // open.
                        io.Close(); File.Delete(tmp);
                        Log("فشل التحقق من الملف " + f.Name + "؛ أعد تحميل المثبّت.", true); return false;
                    }
                }
            }
            // File.Move on .NET Framework fails when the destination exists, so the old copy is
            // deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }
        // The marker is written as UTF-8 with a BOM, one line for the title and one for the
        // credit.
        File.WriteAllText(Path.Combine(t.ModDir, Marker), C.Title + "\r\n" + C.Credit + "\r\n", new UTF8Encoding(true));
        Log("• نُسخت ملفات التعريب إلى: " + t.ModDir);
        // Ports always get the mods.ini step and get the language step only when asked; other
        // kinds change only the language, and only when asked.
        if (t.Kind == "port") PortSettings(t, setLanguage);
        else if (setLanguage) SetEnglish(t);
        Progress(100);
        return true;
    }

    public bool Remove(NxTarget t)
    {
        // n counts deleted files and only chooses which message is logged; Remove returns true
        // either way.
        int n = 0;
        foreach (NxFile f in C.Files)
        {
            string p = Path.Combine(t.RomfsDir, Rel(f));
            if (File.Exists(p)) { File.Delete(p); n++; }
            // تنظيف المجلدات الفرعية الفارغة فقط
            try { string d = Path.GetDirectoryName(p); if (!d.Equals(t.RomfsDir, StringComparison.OrdinalIgnoreCase) && Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
            catch { }
        }
        try { string mk = Path.Combine(t.ModDir, Marker); if (File.Exists(mk)) File.Delete(mk); } catch { }
        // Port ini lines are reverted before the empty-folder pruning below.
        if (t.Kind == "port") PortUndo(t);
        try { if (Directory.Exists(t.RomfsDir) && !Directory.EnumerateFileSystemEntries(t.RomfsDir).Any()) Directory.Delete(t.RomfsDir); } catch { }
        // For memory cards ModDir is the C.Tid folder itself and is never deleted.
        if (t.Kind != "sd") { try { if (Directory.Exists(t.ModDir) && !Directory.EnumerateFileSystemEntries(t.ModDir).Any()) Directory.Delete(t.ModDir); } catch { } }
        Log(n > 0 ? "• حُذف التعريب من: " + t.ModDir : "• التعريب غير موجود في: " + t.ModDir);
        Progress(100); return true;
    }

    /// <summary>العلامة التي تسبق المفاتيح التي يضيفها المثبّت إلى mods.ini في البورت</summary>
    const string IniTag = "; added by the Arabic setup";
    void PortSettings(NxTarget t, bool setLanguage)
    {
        // For a port, DataDir is the port root, so the ini files sit in root\config.
        string cfg = Path.Combine(t.DataDir, "config");
        try
        {
            // Each key listed in C.PortOff is set to off in the [mods] section.
            if (C.PortOff.Count > 0) // يطفئ التعديلات المحددة في mods.ini ليظهر التعريب
            {
                Directory.CreateDirectory(cfg);
                string ini = Path.Combine(cfg, "mods.ini");
                var lines = File.Exists(ini) ? File.ReadAllLines(ini, Encoding.UTF8).ToList() : new List<string>();
                // If no [mods] header exists, one is appended, with a blank separator line when
                // the file does not already end blank.
                int mods = lines.FindIndex(l => l.Trim().Equals("[mods]", StringComparison.OrdinalIgnoreCase));
                if (mods < 0) { if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add(""); lines.Add("[mods]"); mods = lines.Count - 1; }
                // end is the index of the next section header, or the line count, so i ranges over
                // the [mods] body only.
                int end = mods + 1; while (end < lines.Count && !lines[end].TrimStart().StartsWith("[")) end++;
                bool changed = false;
                foreach (string k in C.PortOff)
                {
                    int at = -1;
                    // The key is the text before the first '=', compared ignoring case; if it
                    // appears twice the last one is used.
                    for (int i = mods + 1; i < end; i++) { string kk = lines[i].Split('=')[0].Trim(); if (kk.Equals(k, StringComparison.OrdinalIgnoreCase)) at = i; }
                    // An existing key already set to off, 0, false or no is left alone; otherwise
                    // the whole line becomes "key = off", dropping any trailing text.
                    if (at >= 0) { if (!Regex.IsMatch(lines[at], @"=\s*(off|0|false|no)\s*$", RegexOptions.IgnoreCase)) { lines[at] = k + " = off"; changed = true; } }
                    else
                    {
                        // The tag line is inserted once, at the end of the section, so no key of the
                        // user's follows the added run; end grows by one so the range still covers
                        // the section.
                        if (!lines.Skip(mods + 1).Take(end - mods - 1).Any(l => l.Trim() == IniTag)) { lines.Insert(end, IniTag); end++; }
                        int idx = lines.FindIndex(mods + 1, l => l.Trim() == IniTag);
                        // Each new key goes directly under the tag, so added keys sit in reverse
                        // order of C.PortOff, in one run that PortUndo removes.
                        lines.Insert(idx + 1, k + " = off"); end++; changed = true;
                    }
                }
                // Written as UTF-8 without a BOM, and only when something changed.
                if (changed) { File.WriteAllLines(ini, lines, new UTF8Encoding(false)); Log("• أُوقف تعديل الإعدادات الإضافي في البورت (يغطّي واجهة التعريب)، بدون حذف."); }
            }
            // Runs only when asked and when C.PortLang is set; a missing graphics.ini is skipped
            // silently.
            if (setLanguage && C.PortLang.Length > 0)
            {
                string gini = Path.Combine(cfg, "graphics.ini");
                if (File.Exists(gini))
                {
                    var gl = File.ReadAllLines(gini, Encoding.UTF8);
                    bool ch = false;
                    for (int i = 0; i < gl.Length; i++)
                    {
                        // Groups hold the prefix up to the value, the value, and the rest, e.g.
                        // "language = A ; note" becomes "language = " + C.PortLang + " ; note".
                        var m = Regex.Match(gl[i], "^(\\s*language\\s*=\\s*)([^;\\s]*)(.*)$");
                        if (m.Success && !m.Groups[2].Value.Equals(C.PortLang, StringComparison.OrdinalIgnoreCase)) { gl[i] = m.Groups[1].Value + C.PortLang + m.Groups[3].Value; ch = true; }
                    }
                    if (ch)
                    {
                        // The backup is made only once, so a later install never overwrites the
                        // first saved copy.
                        if (!File.Exists(gini + ".arabic_bak")) File.Copy(gini, gini + ".arabic_bak");
                        File.WriteAllLines(gini, gl, new UTF8Encoding(false));
                        Log("• ضُبطت لغة اللعبة في البورت على الإنجليزية (مطلوبة لظهور التعريب).");
                    }
                }
            }
        }
        catch (Exception ex) { Log("تعذّر ضبط إعدادات البورت تلقائياً (" + ex.Message + ").", true); }
    }

    /// <summary>
    /// Reverts only what PortSettings added: the tag line and the run of C.PortOff keys right after
    /// it; existing keys switched to off are left as they are.
    /// </summary>
    void PortUndo(NxTarget t)
    {
        try
        {
            string ini = Path.Combine(t.DataDir, "config", "mods.ini");
            if (!File.Exists(ini)) return;
            var lines = File.ReadAllLines(ini, Encoding.UTF8).ToList();
            int tag = lines.FindIndex(l => l.Trim() == IniTag);
            // With no tag the file is left untouched, so nothing is rewritten when the installer
            // added nothing.
            if (tag < 0) return;
            lines.RemoveAt(tag);
            // Removal stops at the first line after the tag that is not a C.PortOff key.
            while (tag < lines.Count && C.PortOff.Any(m => lines[tag].Split('=')[0].Trim().Equals(m, StringComparison.OrdinalIgnoreCase)))
                lines.RemoveAt(tag);
            File.WriteAllLines(ini, lines, new UTF8Encoding(false));
            Log("• رجع تعديل الإعدادات الإضافي في البورت مثل ما كان.");
        }
        catch { }
    }

    /// <summary>هل البورت شغّال حالياً؟</summary>
    public bool PortRunning()
    {
        // Uses the same stem prefix match as IsPortExe, on process names, which carry no
        // extension.
        if (C.Port.Length == 0) return false;
        string want = Path.GetFileNameWithoutExtension(C.Port).ToLowerInvariant();
        foreach (var pr in Process.GetProcesses())
        {
            // Reading ProcessName can throw for a process that has exited; such processes are
            // skipped.
            try { string nm = pr.ProcessName.ToLowerInvariant(); if (nm.StartsWith(want)) return true; }
            catch { }
        }
        return false;
    }

    /// <summary>أي محاكي/بورت شغّال الآن</summary>
    public static bool EmulatorRunning()
    {
        // True if any process name contains an emulator word; the port is not covered by this
        // check.
        foreach (var pr in Process.GetProcesses())
        {
            string nm;
            try { nm = pr.ProcessName.ToLowerInvariant(); } catch { continue; }
            if (EmuWords.Any(w => nm.Contains(w))) return true;
        }
        return false;
    }

    /// <summary>يغيّر لغة النظام في المحاكي الذي حُدِّد كهدف إلى الإنجليزية ليظهر التعريب.</summary>
    void SetEnglish(NxTarget t)
    {
        try
        {
            if (t.Kind == "yuzu")
            {
                string ini = Path.Combine(t.DataDir, "config", "qt-config.ini");
                if (!File.Exists(ini)) return;
                var lines = File.ReadAllLines(ini, Encoding.UTF8).ToList();
                // sec holds the last section header seen, and only lines under exactly "[System]",
                // compared with case, are changed.
                bool changed = false; string sec = "";
                for (int i = 0; i < lines.Count; i++)
                {
                    string ln = lines[i].Trim();
                    if (ln.StartsWith("[")) { sec = ln; continue; }
                    if (sec != "[System]") continue;
                    // Matched on the trimmed line and only for a plain number.
                    var m = Regex.Match(ln, @"^language_index\s*=\s*(\d+)$");
                    // Values 1 and 12 are kept; any other number is replaced with 1, which also
                    // drops the line's original indentation.
                    if (m.Success && m.Groups[1].Value != "1" && m.Groups[1].Value != "12")
                    {
                        lines[i] = "language_index=1"; changed = true;
                    }
                }
                if (changed)
                {
                    // After a change, every language_index\default line in any section is set to
                    // false.
                    for (int i = 0; i < lines.Count; i++)
                        if (Regex.IsMatch(lines[i].Trim(), @"^language_index\\default\s*=")) lines[i] = "language_index\\default=false";
                    // The backup is made from the file on disk before the first write and never
                    // overwritten later.
                    if (!File.Exists(ini + ".arabic_bak")) File.Copy(ini, ini + ".arabic_bak");
                    File.WriteAllLines(ini, lines, new UTF8Encoding(false));
                    Log("• ضُبطت لغة النظام في المحاكي على الإنجليزية (مطلوبة لظهور التعريب).");
                }
            }
            else if (t.Kind == "ryujinx")
            {
                string js = Path.Combine(t.DataDir, "Config.json");
                if (!File.Exists(js)) return;
                string txt = File.ReadAllText(js, Encoding.UTF8);
                // Only the first "system_language" string value is read.
                var m = Regex.Match(txt, @"""system_language""\s*:\s*""(\w+)""");
                if (m.Success && m.Groups[1].Value != "AmericanEnglish" && m.Groups[1].Value != "BritishEnglish")
                {
                    if (!File.Exists(js + ".arabic_bak")) File.Copy(js, js + ".arabic_bak");
                    // The new value is spliced in at the captured group's position, so the rest of
                    // the JSON text stays byte-for-byte the same.
                    File.WriteAllText(js, txt.Substring(0, m.Groups[1].Index) + "AmericanEnglish" + txt.Substring(m.Groups[1].Index + m.Groups[1].Length), new UTF8Encoding(false));
                    Log("• ضُبطت لغة النظام في المحاكي على الإنجليزية (مطلوبة لظهور التعريب).");
                }
            }
            else
            {
                // The card's language cannot be set from here, so the user only gets a reminder.
                Log("• تأكد أن لغة جهاز السويتش على الإنجليزية (English).");
            }
        }
        catch (Exception ex) { Log("تعذّر ضبط لغة المحاكي تلقائياً (" + ex.Message + ")؛ اضبطها يدوياً على الإنجليزية.", true); }
    }
}
