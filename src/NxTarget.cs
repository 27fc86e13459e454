/*
 * Describes an emulator target and where its mod files go inside it.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

class NxTarget {
  public string Kind;
  public string Label;
  public string DataDir;
  public string ModDir;   // dir that holds romfs
  public string RomfsDir { get { return Path.Combine(ModDir, "romfs"); } }
}
