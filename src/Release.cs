/*
 * Plain data holder for one release's version, hashes, download URLs and sizes.
 */
using System;

namespace OpenTIELauncher
{
 public sealed class Release
 {
  public string Version,Sha256,FilesSha256,ExeSha256,Entry,Folder,LauncherSha256,HdSha256,DataSha256;
  public Uri Url,LauncherUrl,HdUrl,DataUrl;
  public long Size,Sequence,LauncherBytes,HdSize,DataSize;
  public byte[] Envelope;
  /// <summary>
  /// Optional parts count as present only when their URL is non-null; sizes and hashes are not
  /// checked.
  /// </summary>
  public bool HasHd { get{ return HdUrl!=null; } }
  public bool HasData { get{ return DataUrl!=null; } }
 }
}
