/*
 * Fetches and verifies RSA-signed release manifests from an HTTPS update server, installs game
 * releases into versioned folders, and manages optional HD graphics and game-data packs. Latest
 * downloads latest.json, and Verify checks its signature with the configured public key before
 * parsing and constraining its fields; the result is kept in LastRelease, which SelfUpdate reads.
 * Update checks the installed manifest (current.json, re-validated file by file through
 * ValidateFiles) against the latest one. When needed it downloads, hash-checks, extracts and
 * validates the archive in a staging folder, moves it under versions, then swaps current.json.
 * Large packs go through DownloadVerifiedFile's resumable .part file. InstallHdPack,
 * InstallGameData and CopyGameData then build a staging folder beside their target, move it in and
 * leave a marker file that the static query methods read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace OpenTIELauncher {
 /// <summary>
 /// Not thread-safe by construction: LastRelease, the callbacks and RetryDelayMs are plain mutable
 /// fields shared by all operations.
 /// </summary>
 public sealed class UpdateCore {
  /// <summary>
  /// Compared against the signed min_launcher value in Verify; a manifest asking for min_launcher 2
  /// is rejected by this build.
  /// </summary>
  public const int LauncherVersion=1;
  /// <summary>
  /// Upper bounds of 2 GiB and 4 GiB for the signed HD and game-data sizes checked in Verify;
  /// public so callers can pass them as the maximum to DownloadVerifiedFile.
  /// </summary>
  public const long MaxHdDownload=2147483648L;
  public const long MaxDataDownload=4294967296L;
  /// <summary>
  /// MaxDownload (256 MiB) caps the release archive and the manifest's size field, which lets
  /// Update cast it to int and hold the archive in memory; MaxExpanded (1 GiB) caps the summed
  /// uncompressed entry sizes in Extract.
  /// </summary>
  private const long MaxDownload=268435456L,MaxExpanded=1073741824L;
  /// <summary>
  /// Total number of tries, not extra retries, used by both FetchRetrying and DownloadVerifiedFile.
  /// </summary>
  private const int DownloadAttempts=3;
  /// <summary>
  /// Marker files written at the root of an installed tree: the HD marker holds the pack hash (or
  /// "1"), the data marker holds "1", and the copy marker holds the source path.
  /// </summary>
  private const string HdMarker=".opentie-hd-downloaded";
  private const string DataMarker=".opentie-data-downloaded";
  private const string CopyMarker=".opentie-data-copied";
  /// <summary>
  /// fetch is the in-memory download primitive used by FetchRetrying; it defaults to Fetch unless
  /// the constructor is given a replacement.
  /// </summary>
  private readonly string root,publicKey;private readonly Uri origin;private readonly Func<Uri,int,byte[]> fetch;
  public string Root{get{return root;}}
  /// <summary>
  /// Set by Latest and cleared at the start of Update, so SelfUpdate does nothing until a manifest
  /// has been fetched and verified in this instance.
  /// </summary>
  public Release LastRelease;
  /// <summary>
  /// Empty default delegates let every method call Status and Progress without null checks.
  /// </summary>
  public Action<string> Status=delegate(string s){};public Action<int> Progress=delegate(int p){};
  /// <summary>Delay between download retries.</summary>
  public int RetryDelayMs=3000;
  /// <summary>Replaces the ranged file download primitive in tests.</summary>
  public Action<Uri,string,long> TestFileFetch;
  /// <summary>
  /// The root is normalized to a full path up front because ChildPath, GameRunning and the staging
  /// names all compare or build on full paths.
  /// </summary>
  public UpdateCore(string path,string key,Uri server,Func<Uri,int,byte[]> downloader=null){
   root=Path.GetFullPath(path);if(root.StartsWith(@"\\",StringComparison.Ordinal))throw new InvalidDataException("Install the launcher on a local drive.");
   // Rejecting userinfo keeps credentials out of the origin, which InOrigin also demands of every
   // manifest URL.
   if(server.Scheme!="https"||!string.IsNullOrEmpty(server.UserInfo))throw new InvalidDataException("Updates require HTTPS.");
   // Latest resolves "latest.json" relative to origin, so without a trailing slash on the server
   // URI its last path segment would be replaced rather than extended.
   origin=server;publicKey=key;fetch=downloader??new Func<Uri,int,byte[]>(Fetch);}
  /// <summary>
  /// A new serializer per call, limited to 64 KiB of JSON and nesting depth 8, matching the
  /// envelope size cap in Verify.
  /// </summary>
  private static JavaScriptSerializer Serializer(){return new JavaScriptSerializer(){MaxJsonLength=65536,RecursionLimit=8};}
  /// <summary>
  /// Rejects absent keys and non-string values alike, so a number where text is expected fails with
  /// the field name.
  /// </summary>
  private static string Text(Dictionary<string,object> value,string key){object r;if(!value.TryGetValue(key,out r)||!(r is string))throw new InvalidDataException("Missing update field: "+key);return (string)r;}
  private static long Number(Dictionary<string,object> value,string key){
   object r;if(!value.TryGetValue(key,out r)||r==null)throw new InvalidDataException("Invalid update number: "+key);
   // JavaScriptSerializer yields int, long or decimal for JSON numbers; strings, booleans, objects
   // and arrays are rejected here before conversion.
   if(!(r is int)&&!(r is long)&&!(r is uint)&&!(r is ulong)&&!(r is decimal))throw new InvalidDataException("Invalid update number: "+key);
   return Convert.ToInt64(r,CultureInfo.InvariantCulture);}
  /// <summary>
  /// Every pattern passed in is anchored with \A and \z, so the whole value must match, not a
  /// substring.
  /// </summary>
  private static void Match(string value,string pattern){if(!Regex.IsMatch(value,pattern,RegexOptions.CultureInvariant))throw new InvalidDataException("Invalid update metadata.");}
  /// <summary>
  /// Lowercase hex without separators, 64 characters, the same form as every hash field required by
  /// Verify.
  /// </summary>
  public static string Hash(byte[] data){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
  public static string FileHash(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Verification order matters: size cap, outer parse, signature over the raw payload bytes, then
  /// payload parse and field checks, so no payload field is read before the signature holds.
  /// </summary>
  public Release Verify(byte[] envelope){
   if(envelope.Length>65536)throw new InvalidDataException("Update manifest is too large.");
   var outer=Serializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(envelope));
   // The signature covers only the payload bytes; outer fields such as installed_folder are
   // unsigned and are constrained separately below.
   byte[] payload=Convert.FromBase64String(Text(outer,"payload")),signature=Convert.FromBase64String(Text(outer,"signature"));
   // PersistKeyInCsp=false keeps the imported public key out of the machine's key container; the
   // XML string must hold an RSA key.
   using(var key=new RSACryptoServiceProvider()){key.PersistKeyInCsp=false;key.FromXmlString(publicKey);
    // VerifyData on this provider checks a PKCS#1 v1.5 signature over the SHA-256 of the payload.
    if(!key.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException("Update signature is invalid.");}
   var data=Serializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
   if(Number(data,"schema")!=1||Number(data,"min_launcher")>LauncherVersion)throw new InvalidDataException("This release requires a newer launcher.");
   var r=new Release{Version=Text(data,"version"),Sha256=Text(data,"sha256"),FilesSha256=Text(data,"files_sha256"),ExeSha256=Text(data,"exe_sha256"),
    Entry=Text(data,"entry"),Size=Number(data,"size"),Sequence=Number(data,"sequence"),Envelope=envelope};
   // Sequence orders manifests; Update refuses one lower than the installed sequence.
   if(r.Sequence<1)throw new InvalidDataException("Invalid release sequence.");
   Match(r.Version,@"\A[a-f0-9]{40}\z");Match(r.Sha256,@"\A[a-f0-9]{64}\z");Match(r.FilesSha256,@"\A[a-f0-9]{64}\z");Match(r.ExeSha256,@"\A[a-f0-9]{64}\z");Match(r.Entry,@"\AOpenTIE-[A-Za-z0-9_.-]{1,160}\z");
   // installed_folder is written into the outer envelope by Update when it installs, so a freshly
   // published manifest normally lacks it and the folder defaults to the version.
   r.Folder=outer.ContainsKey("installed_folder")?Text(outer,"installed_folder"):r.Version;
   // Version is already 40 hex characters, so embedding it adds no regex syntax; the optional
   // suffix matches the "-"+Guid "N" form Update generates, e.g. version plus "-" and 32 hex
   // digits.
   Match(r.Folder,@"\A"+r.Version+"(-[a-f0-9]{32})?\\z");if(r.Size<1||r.Size>MaxDownload)throw new InvalidDataException("Update download size is invalid.");
   r.Url=new Uri(Text(data,"url"),UriKind.Absolute);
   if(!InOrigin(r.Url)||r.Url.AbsolutePath!=origin.AbsolutePath.TrimEnd('/')+"/releases/"+r.Sha256+".zip")throw new InvalidDataException("Update URL is outside the release server.");
   // Launcher fields are all-or-none: any one present requires all three.
   bool hasLauncher=data.ContainsKey("launcher_url")||data.ContainsKey("launcher_sha256")||data.ContainsKey("launcher_bytes");
   if(hasLauncher){
    if(!data.ContainsKey("launcher_url")||!data.ContainsKey("launcher_sha256")||!data.ContainsKey("launcher_bytes"))throw new InvalidDataException("Launcher update fields are incomplete.");
    r.LauncherUrl=new Uri(Text(data,"launcher_url"),UriKind.Absolute);r.LauncherSha256=Text(data,"launcher_sha256");
    r.LauncherBytes=Number(data,"launcher_bytes");Match(r.LauncherSha256,@"\A[a-f0-9]{64}\z");
    if(r.LauncherBytes<1||r.LauncherBytes>16777216)throw new InvalidDataException("Launcher download size is invalid.");
    // The launcher path is keyed by the first 12 hex digits of its hash, e.g.
    // /u/launchers/0123456789ab/OpenTIE-Launcher.exe.
    string launcherPath=origin.AbsolutePath.TrimEnd('/')+"/launchers/"+r.LauncherSha256.Substring(0,12)+"/OpenTIE-Launcher.exe";
    if(!InOrigin(r.LauncherUrl)||r.LauncherUrl.AbsolutePath!=launcherPath)throw new InvalidDataException("Launcher URL is outside the release server.");}
   object hdValue;
   // A missing or null hd object means no HD pack; any other non-object value is an error.
   if(data.TryGetValue("hd",out hdValue)&&hdValue!=null){
    var hd=hdValue as Dictionary<string,object>;if(hd==null)throw new InvalidDataException("HD pack fields are incomplete.");
    r.HdUrl=new Uri(Text(hd,"url"),UriKind.Absolute);r.HdSha256=Text(hd,"sha256");r.HdSize=Number(hd,"size");
    Match(r.HdSha256,@"\A[a-f0-9]{64}\z");
    if(r.HdSize<1||r.HdSize>MaxHdDownload)throw new InvalidDataException("HD pack download size is invalid.");
    string hdPath=origin.AbsolutePath.TrimEnd('/')+"/hd/"+r.HdSha256+".zip";
    if(!InOrigin(r.HdUrl)||r.HdUrl.AbsolutePath!=hdPath)throw new InvalidDataException("HD pack URL is outside the release server.");}
   object dataValue;
   if(data.TryGetValue("data",out dataValue)&&dataValue!=null){
    var game=dataValue as Dictionary<string,object>;if(game==null)throw new InvalidDataException("Game file fields are incomplete.");
    r.DataUrl=new Uri(Text(game,"url"),UriKind.Absolute);r.DataSha256=Text(game,"sha256");r.DataSize=Number(game,"size");
    Match(r.DataSha256,@"\A[a-f0-9]{64}\z");
    if(r.DataSize<1||r.DataSize>MaxDataDownload)throw new InvalidDataException("Game file download size is invalid.");
    string dataPath=origin.AbsolutePath.TrimEnd('/')+"/data/"+r.DataSha256+".zip";
    if(!InOrigin(r.DataUrl)||r.DataUrl.AbsolutePath!=dataPath)throw new InvalidDataException("Game file URL is outside the release server.");}
   return r;}
  /// <summary>
  /// The trailing slash added to the origin path stops a sibling such as /u2/... from passing for
  /// origin /u; query and fragment must be empty so the exact-path checks cover the whole URL.
  /// </summary>
  private bool InOrigin(Uri u){return u.Scheme=="https"&&u.Host==origin.Host&&u.Port==origin.Port&&string.IsNullOrEmpty(u.UserInfo)&&u.Query.Length==0&&u.Fragment.Length==0&&u.AbsolutePath.StartsWith(origin.AbsolutePath.TrimEnd('/')+"/",StringComparison.Ordinal);}
  /// <summary>
  /// Passes -1 as the expected size, so the first non-null response is returned without a length
  /// retry.
  /// </summary>
  public Release Latest(){Status("Checking for updates...");LastRelease=Verify(FetchRetrying(new Uri(origin,"latest.json"),65536,-1));return LastRelease;}
  /// <summary>Replaces the launcher executable when the current signed release names a
  /// different one. The displaced copy is kept beside it with an .old extension until the
  /// next start removes it.</summary>
  public bool SelfUpdate(string exePath){
   var r=LastRelease;
   // Returns false with no verified release, no launcher fields in it, or when the running file
   // already hashes to the signed value.
   if(r==null||r.LauncherUrl==null||FileHash(exePath)==r.LauncherSha256)return false;
   Status("Downloading the new launcher...");
   // LauncherBytes was limited to 16 MiB in Verify, so the checked cast to int cannot overflow.
   var data=FetchRetrying(r.LauncherUrl,checked((int)r.LauncherBytes),r.LauncherBytes);
   if(data.LongLength!=r.LauncherBytes||Hash(data)!=r.LauncherSha256)throw new InvalidDataException("The new launcher did not match its signed hash.");
   // The new bytes go to .new first; the current executable is then renamed to .old, which Windows
   // allows for a running program, and .new takes its name.
   string temp=exePath+".new",old=exePath+".old";
   File.WriteAllBytes(temp,data);
   // File.Move throws when the destination exists, so a stale .old from an earlier update is
   // removed first.
   if(File.Exists(old))File.Delete(old);
   File.Move(exePath,old);
   // If the final rename fails, the original is moved back before rethrowing, so the executable
   // path is not left empty.
   try{File.Move(temp,exePath);}
   catch{if(File.Exists(old))File.Move(old,exePath);throw;}
   Status("Launcher updated.");return true;}
  public static void CleanOldLauncher(string exePath){
   // Errors are ignored because the old copy can still be locked, e.g. while the previous process
   // is exiting.
   try{if(File.Exists(exePath+".old"))File.Delete(exePath+".old");}catch(IOException){}catch(UnauthorizedAccessException){}}
  /// <summary>Downloads, retrying transient network failures with a growing delay before each
  /// attempt after the first.</summary>
  private byte[] FetchRetrying(Uri url,int maximum,long expectedSize){
   // Only network-type exceptions are retried; InvalidDataException from Fetch (bad status,
   // oversized body) propagates at once. With RetryDelayMs 3000, waits are 3 s before the second
   // try and 6 s before the third.
   int attempt=1;
   while(true){
    byte[] result=null;
    try{result=fetch(url,maximum);}
    catch(Exception e){
     if(!(e is WebException||e is IOException||e is TimeoutException||e is Win32Exception)||attempt>=DownloadAttempts)throw;}
    // A result shorter than expectedSize is retried, except on the last attempt, where it is
    // returned and the caller's own length and hash check rejects it; e.g. 600 of 1000 bytes on
    // attempt 3 is returned.
    if(result!=null&&(expectedSize<0||result.LongLength>=expectedSize||attempt>=DownloadAttempts))return result;
    Status("Connection interrupted. Retrying ("+(attempt+1)+" of "+DownloadAttempts+")...");
    if(RetryDelayMs>0)Thread.Sleep(RetryDelayMs*attempt);
    attempt++;}}
  public string VersionPath(Release r){return Path.Combine(root,"versions",r.Folder);}
  /// <summary>
  /// Accepts only forward-slash relative paths whose segments are plain names: "bin/a.dll" maps to
  /// parent\bin\a.dll, while "../x", "a//b", "a/NUL.txt", "a/b." and "C:x" are rejected.
  /// </summary>
  private static string ChildPath(string parent,string relative){
   if(relative.Length==0||relative.IndexOf('\\')>=0||relative.IndexOf(':')>=0||relative[0]=='/'||relative.IndexOf('\0')>=0)throw new InvalidDataException("Unsafe update path.");
   foreach(string part in relative.Split('/')){if(part.Length==0||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,@"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",RegexOptions.IgnoreCase))throw new InvalidDataException("Unsafe update path.");}
   // Adding the separator keeps a sibling such as C:\root2 from passing the prefix test for
   // C:\root.
   string baseSlash=Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   string result=Path.GetFullPath(Path.Combine(parent,relative.Replace('/',Path.DirectorySeparatorChar)));
   if(!result.StartsWith(baseSlash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Update path escapes installation.");
   return result;}
  /// <summary>
  /// Walks from the path up to the drive root and rejects any existing ancestor that is a reparse
  /// point (symlink or junction); levels that do not exist yet are skipped.
  /// </summary>
  private static void NoLinks(string path){
   for(var d=new DirectoryInfo(path);d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Installation path contains a filesystem link.");}
  public void ValidateFiles(string directory,Release release){
   NoLinks(directory);
   string list=Path.Combine(directory,"SHA256SUMS.txt");
   // Hashing SHA256SUMS.txt against the signed FilesSha256 binds every listed hash to the
   // signature before any line is used.
   if(FileHash(list)!=release.FilesSha256)throw new InvalidDataException("Installed file manifest differs from the signed release.");
   var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(string line in File.ReadAllLines(list)){
    // Each line is 64 hex digits, two spaces, then a relative path, so 67 characters is the
    // shortest valid line.
    if(line.Length<67||line.Substring(64,2)!="  ")throw new InvalidDataException("Invalid installed file manifest.");
    string expected=line.Substring(0,64),relative=line.Substring(66);Match(expected,@"\A[a-f0-9]{64}\z");
    // Case-insensitive to match Windows file names, so "A.dll" and "a.dll" count as a duplicate.
    if(!seen.Add(relative))throw new InvalidDataException("Duplicate installed file.");
    string path=ChildPath(directory,relative);NoLinks(Path.GetDirectoryName(path));
    if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||FileHash(path)!=expected)throw new InvalidDataException("Installed file failed verification: "+relative);}
   // The game executable must appear in the list and separately match the signed ExeSha256.
   if(!seen.Contains("OpenTIE.exe")||FileHash(Path.Combine(directory,"OpenTIE.exe"))!=release.ExeSha256)throw new InvalidDataException("Game executable differs from signed release.");}
  public Release Installed(){
   // Returns null when nothing has been installed; any verification or file check failure throws.
   string current=Path.Combine(root,"current.json");if(!File.Exists(current))return null;
   byte[] envelope=File.ReadAllBytes(current);
   Release r;
   try{r=Verify(envelope);}
   catch(InvalidDataException){
    // A manifest installed from the previous release server names that server's URLs.
    if(origin.AbsoluteUri!="https://updates.example/opentie-updates/")throw;
    // The fallback core shares the root and public key, so the envelope still has to pass the same
    // signature and field checks, only against the other server's URL rules.
    r=new UpdateCore(root,publicKey,new Uri("https://legacy-updates.example/opentie-updates/")).Verify(envelope);}
   ValidateFiles(VersionPath(r),r);return r;}
  /// <summary>
  /// Counts a process named OpenTIE as running when its main module lies under versions, when the
  /// module is null, or when it cannot be read (Win32Exception), so uncertainty blocks the update;
  /// each process object is disposed.
  /// </summary>
  public bool GameRunning(){foreach(var process in Process.GetProcessesByName("OpenTIE")){try{ProcessModule module=process.MainModule;if(module==null)return true;string fileName=Path.GetFullPath(module.FileName);if(fileName.StartsWith(Path.Combine(root,"versions")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return true;}catch(Win32Exception){return true;}catch(NullReferenceException){return true;}catch(InvalidOperationException){/* Exited between enumeration and inspection. */}finally{process.Dispose();}}return false;}
  public Release Update(){
   // Cleared first so a failed update leaves no release for SelfUpdate to act on.
   LastRelease=null;
   // Links are checked before creating the root so no directory is made through a linked ancestor.
   NoLinks(root);Directory.CreateDirectory(root);
   if(GameRunning())throw new InvalidOperationException("Close the game before checking for updates.");
   Release current=null;Exception currentError;
   // A failed installed check leaves current null, which skips the rollback check below and
   // reinstalls the latest release as a repair.
   try{current=Installed();}catch(Exception e){currentError=e;Status("Checking for a repair...");}
   Release latest=Latest();
   // Guards against a server serving an older signed manifest than the one installed.
   if(current!=null&&latest.Sequence<current.Sequence)throw new InvalidDataException("The server returned an older release. Keep using the installed version.");
   if(current!=null&&current.Version==latest.Version&&current.Sha256==latest.Sha256){
    if(current.Sequence==latest.Sequence){Status("Up to date.");return current;}
    // Same game files under a newer signed manifest sequence: reuse the installed
    // version folder and make the new manifest current.
    latest.Folder=current.Folder;}
   string dir=VersionPath(latest);
   if(Directory.Exists(dir)){
    // A folder that fails validation is left as is, and the release goes into a fresh
    // version-plus-GUID folder that Verify's folder pattern accepts later.
    try{ValidateFiles(dir,latest);}catch(Exception e){currentError=e;latest.Folder=latest.Version+"-"+Guid.NewGuid().ToString("N");dir=VersionPath(latest);}}
   if(!Directory.Exists(dir)){
    // Staging lives under root, on the same volume as versions, which Directory.Move requires.
    string staging=Path.Combine(root,"staging-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
    try{
     Status("Downloading update...");
     var archive=FetchRetrying(latest.Url,checked((int)latest.Size),latest.Size);
     // Length and hash are checked again here because FetchRetrying can return a short body on its
     // last attempt.
     if(archive.LongLength!=latest.Size||Hash(archive)!=latest.Sha256)throw new InvalidDataException("Update download failed verification.");
     Status("Installing update...");
     Extract(archive,staging,latest.Entry);ValidateFiles(staging,latest);
     // Checked again after the slow download and extraction, right before the move.
     if(GameRunning())throw new InvalidOperationException("Game started during update. Installation was left unchanged.");
     // Once moved, staging no longer exists, so the finally block deletes only a failed attempt's
     // staging folder.
     Directory.CreateDirectory(Path.GetDirectoryName(dir));Directory.Move(staging,dir);
    }finally{if(Directory.Exists(staging)){NoLinks(staging);Directory.Delete(staging,true);}}
   } else ValidateFiles(dir,latest);
   if(GameRunning())throw new InvalidOperationException("Close the game before activating an update.");
   // A uniquely named temporary file is written completely before it replaces current.json.
   string pending=Path.Combine(root,"current-"+Guid.NewGuid().ToString("N")+".json");
   // installed_folder is added to the outer envelope, outside the signed payload, so the stored
   // manifest still verifies on the next Installed call.
   var envelope=Serializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(latest.Envelope));
   envelope["installed_folder"]=latest.Folder;
   File.WriteAllText(pending,Serializer().Serialize(envelope),new UTF8Encoding(false));
   string currentPath=Path.Combine(root,"current.json");
   // File.Replace swaps in the new manifest and keeps the prior one as previous.json; on a first
   // install there is nothing to replace.
   if(File.Exists(currentPath))File.Replace(pending,currentPath,Path.Combine(root,"previous.json"));else File.Move(pending,currentPath);
   Status("Ready to fly.");return latest;}
  /// <summary>
  /// Sizes come from the entry headers and are summed before anything is written, so the 1 GiB cap
  /// and free-space check (expanded size plus 64 MiB) run first.
  /// </summary>
  public static void Extract(byte[] archive,string directory,string entryRoot){
   long expanded=0;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   using(var stream=new MemoryStream(archive))
   using(var zip=new ZipArchive(stream,ZipArchiveMode.Read)){
    if(zip.Entries.Count>20000)throw new InvalidDataException("Too many update files.");
    // checked turns an overflowing sum of header lengths into an OverflowException instead of a
    // wrapped value.
    foreach(ZipArchiveEntry entry in zip.Entries)expanded=checked(expanded+entry.Length);
    if(expanded>MaxExpanded)throw new InvalidDataException("Expanded update is too large.");
    var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory)));
    if(drive.AvailableFreeSpace<expanded+64L*1024*1024)throw new IOException("Not enough free space for this update.");
    foreach(ZipArchiveEntry entry in zip.Entries){
     // Every entry must sit under entryRoot: with entryRoot "R", "R/bin/a.dll" gives "bin/a.dll"
     // and "X/a.dll" is rejected; the bare "R/" entry yields an empty name and is skipped.
     string name=entry.FullName;if(!name.StartsWith(entryRoot+"/",StringComparison.Ordinal))throw new InvalidDataException("Unexpected update root.");
     string relative=name.Substring(entryRoot.Length+1);
     if(relative.Length==0)continue;
     // ZIP stores POSIX permissions in the upper bits; reject links.
     int mode=(entry.ExternalAttributes>>16)&0xF000;if(mode!=0&&mode!=0x8000&&mode!=0x4000)throw new InvalidDataException("Links are not allowed in updates.");
     if(relative.EndsWith("/"))Directory.CreateDirectory(ChildPath(directory,relative.TrimEnd('/')));else{
      // The duplicate set holds full target paths compared case-insensitively, and CreateNew also
      // fails if the file exists.
      string target=ChildPath(directory,relative);if(!seen.Add(target))throw new InvalidDataException("Duplicate update path.");
      Directory.CreateDirectory(Path.GetDirectoryName(target));
      using(var input=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew)){
       byte[] buffer=new byte[65536];long copied=0;int read;
       // Copying stops with an error if the data runs past the header length, so the earlier size
       // total cannot be exceeded by a lying header.
       while((read=input.Read(buffer,0,buffer.Length))>0){copied+=read;if(copied>entry.Length)throw new InvalidDataException("Unexpected expanded file size.");output.Write(buffer,0,read);}
       if(copied!=entry.Length)throw new InvalidDataException("Truncated update file.");
      }}}}}
  /// <summary>
  /// Single GET with redirects disabled, 30-second timeouts and a ten-minute cap on the whole
  /// transfer, buffered in memory up to maximum bytes.
  /// </summary>
  private byte[] Fetch(Uri url,int maximum){
   // SecurityProtocol is a process-wide setting, so this also affects other requests in the
   // process.
   var started=Stopwatch.StartNew();ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   var request=(HttpWebRequest)WebRequest.Create(url);request.Timeout=30000;request.ReadWriteTimeout=30000;request.AllowAutoRedirect=false;request.UserAgent="OpenTIE-Launcher/1";request.Headers[HttpRequestHeader.CacheControl]="no-cache";
   using(var response=(HttpWebResponse)request.GetResponse()){
    // A 3xx response is returned rather than followed because redirects are off, and fails this
    // status check; a declared length over maximum is rejected before reading.
    if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>maximum)throw new InvalidDataException("Unexpected update response.");
    using(var input=response.GetResponseStream())using(var output=new MemoryStream()){
     var buffer=new byte[65536];int read;
     // Progress is reported only when Content-Length is known, e.g. 32768 of 65536 bytes reports
     // 50.
     while((read=input.Read(buffer,0,buffer.Length))>0){if(started.Elapsed.TotalMinutes>10)throw new TimeoutException("Update download exceeded ten minutes.");if(output.Length+read>maximum)throw new InvalidDataException("Update response is too large.");output.Write(buffer,0,read);if(response.ContentLength>0)Progress((int)(output.Length*100/response.ContentLength));}
     return output.ToArray();}}}
  /// <summary>Downloads a verified file, resuming a retained partial transfer across
  /// attempts and retrying transient connection failures with a growing delay. Only
  /// file-integrity failures, which indicate a corrupt download, are fatal immediately.</summary>
  public void DownloadVerifiedFile(Uri url,long size,string sha256,string destination,long maximum){
   if(!InOrigin(url))throw new InvalidDataException("Download URL is outside the release server.");
   Match(sha256,@"\A[a-f0-9]{64}\z");if(size<1||size>maximum)throw new InvalidDataException("Download size is invalid.");
   Directory.CreateDirectory(Path.GetDirectoryName(destination));
   // A destination that already matches the hash is reused without any network access.
   if(File.Exists(destination)&&FileHash(destination)==sha256){Status("Already downloaded.");Progress(100);return;}
   string part=destination+".part";Exception last=null;
   for(int attempt=1;attempt<=DownloadAttempts;attempt++){
    bool integrityFailure=false;
    try{
     if(File.Exists(destination)&&FileHash(destination)==sha256){Progress(100);return;}
     long have=File.Exists(part)?new FileInfo(part).Length:0;
     // A partial file longer than the expected size cannot be a prefix of it and is discarded.
     if(have>size){File.Delete(part);have=0;}
     if(have<size){
      Status(have>0?"Resuming download...":"Downloading...");
      // The test hook receives the URL, the .part path and the byte offset to continue from.
      if(TestFileFetch!=null)TestFileFetch(url,part,have);else FetchToFile(url,part,size,maximum);
     }
     // A short file raises IOException, which is retried and keeps the partial file for resuming.
     if(!File.Exists(part)||new FileInfo(part).Length!=size)throw new IOException("Download is incomplete.");
     // A full-length file with the wrong hash is deleted and fails immediately without retry.
     if(FileHash(part)!=sha256){File.Delete(part);integrityFailure=true;throw new InvalidDataException("Download hash does not match the signed manifest.");}
     // File.Move does not overwrite, so a stale destination is removed before the verified part
     // takes its place.
     if(File.Exists(destination))File.Delete(destination);
     File.Move(part,destination);Progress(100);return;
    }catch(Exception e){
     last=e;
     if(integrityFailure||attempt==DownloadAttempts)throw;Status("Download interrupted. Retrying...");}
    // Same growing delay as FetchRetrying: RetryDelayMs times the attempt number.
    if(RetryDelayMs>0)Thread.Sleep(RetryDelayMs*attempt);
   }
   throw last;}
  /// <summary>Fetches from byte "have" to the verified size, resuming a retained partial transfer.</summary>
  private void FetchToFile(Uri url,string part,long size,long maximum){
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   long have=File.Exists(part)?new FileInfo(part).Length:0;
   if(have>size){File.Delete(part);have=0;}
   var request=(HttpWebRequest)WebRequest.Create(url);request.Timeout=60000;request.ReadWriteTimeout=60000;request.AllowAutoRedirect=false;request.UserAgent="OpenTIE-Launcher/1";request.Headers[HttpRequestHeader.CacheControl]="no-cache";
   if(have>0)request.AddRange(have);
   using(var response=(HttpWebResponse)request.GetResponse()){
    if(response.StatusCode==HttpStatusCode.OK){if(have>0){File.Delete(part);have=0;}}
    else if(response.StatusCode!=HttpStatusCode.PartialContent)throw new InvalidDataException("Unexpected update response.");
    using(var input=response.GetResponseStream())using(var output=new FileStream(part,FileMode.Append,FileAccess.Write,FileShare.None)){
     var buffer=new byte[65536];int read;
     // Writing stops once the file would pass either the signed size or the caller's maximum.
     while((read=input.Read(buffer,0,buffer.Length))>0){if(output.Length+read>size||output.Length+read>maximum)throw new InvalidDataException("Update response is too large.");output.Write(buffer,0,read);if(size>0)Progress((int)(output.Length*100/size));}}}}
  /// <summary>
  /// The two top-level folders owned by the HD pack, shared by install, uninstall and the skip rule
  /// in CopyGameData; order matters for the rollback in InstallHdPack.
  /// </summary>
  private static readonly string[] HdTrees=new[]{"remaster","tie_remaster"};
  /// <summary>Extracts the verified HD graphics pack into the remastered directory; the
  /// marker lets the launcher tell an installed pack from a local Dev Mode pack and manage it.</summary>
  /// <param name="packSha256">SHA-256 of the downloaded pack; recorded in the marker so a
  /// refreshed pack is detectable. Null records a marker without a hash.</param>
  public void InstallHdPack(string zipPath,string remasteredRoot,string packSha256=null){
   remasteredRoot=Path.GetFullPath(remasteredRoot);
   string marker=Path.Combine(remasteredRoot,HdMarker);
   foreach(string tree in HdTrees){
    string existing=Path.Combine(remasteredRoot,tree);
    if(Directory.Exists(existing)||File.Exists(existing))throw new InvalidDataException("HD graphics install would replace existing files at "+existing+".");}
   if(File.Exists(marker)||Directory.Exists(marker))throw new InvalidDataException("An HD graphics install record already exists at "+marker+".");
   string staging=remasteredRoot+".hd-staging-"+Guid.NewGuid().ToString("N");
   Directory.CreateDirectory(staging);
   try{
    using(var zip=ZipFile.OpenRead(zipPath)){
     long expanded=0;int count=0;
     foreach(ZipArchiveEntry entry in zip.Entries){
      // Backslashes are normalized so path checks see one separator style.
      string name=entry.FullName.Replace('\\','/');
      if(name.EndsWith("/"))continue;
      if(name.StartsWith("/",StringComparison.Ordinal))throw new InvalidDataException("Unsafe HD pack entry.");
      string[] parts=name.Split('/');
      if(parts.Length<2||(parts[0]!="remaster"&&parts[0]!="tie_remaster"))throw new InvalidDataException("HD pack has an unexpected path.");
      for(int i=0;i<parts.Length;i++)if(parts[i].Length==0||parts[i]==".."||parts[i].IndexOf(':')>=0)throw new InvalidDataException("Unsafe HD pack entry.");
      // Cumulative size and entry count are checked entry by entry, before each file is written.
      expanded+=entry.Length;count++;
      if(expanded>MaxHdDownload||count>10000)throw new InvalidDataException("HD pack is too large.");
      string output=Path.GetFullPath(Path.Combine(staging,name.Replace('/',Path.DirectorySeparatorChar)));
      // staging is built from the full remasteredRoot, so this prefix test compares full paths.
      if(!output.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unsafe HD pack entry.");
      Directory.CreateDirectory(Path.GetDirectoryName(output));
      using(var input=entry.Open())using(var copy=File.Create(output)){input.CopyTo(copy);if(copy.Length!=entry.Length)throw new InvalidDataException("Truncated HD pack file.");}
     }}
    if(!File.Exists(Path.Combine(staging,"tie_remaster","flight","assets.yaml")))throw new InvalidDataException("HD pack is missing tie_remaster/flight/assets.yaml.");
    if(!Directory.Exists(Path.Combine(staging,"remaster")))throw new InvalidDataException("HD pack is missing the remaster graphics tree.");
    string stagedMarker=Path.Combine(staging,HdMarker);
    // The marker holds the pack hash, or "1" when none was given, and is read back by
    // HdPackOutdated.
    File.WriteAllText(stagedMarker,(packSha256??"1")+"\n",new UTF8Encoding(false));
    Directory.CreateDirectory(remasteredRoot);
    int moved=0;
    try{
     // moved counts completed moves so the rollback below moves back only those trees, newest
     // first.
     foreach(string tree in HdTrees){Directory.Move(Path.Combine(staging,tree),Path.Combine(remasteredRoot,tree));moved++;}
     File.Move(stagedMarker,marker);
    }catch{
     for(int i=moved-1;i>=0;i--){string tree=HdTrees[i];Directory.Move(Path.Combine(remasteredRoot,tree),Path.Combine(staging,tree));}
     throw;}
   }finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}}
  public static bool HdPackWasDownloaded(string remasteredRoot){return File.Exists(Path.Combine(remasteredRoot,HdMarker));}
  /// <summary>True when HD graphics are installed by the launcher with a pack hash that
  /// differs from the current feed's, signalling an update beneath an installed pack.</summary>
  public static bool HdPackOutdated(string remasteredRoot,Release feed){
   if(feed==null||!feed.HasHd||!HdPackWasDownloaded(remasteredRoot))return false;
   // Compares the trimmed marker text with the feed's HD hash.
   return File.ReadAllText(Path.Combine(remasteredRoot,HdMarker)).Trim()!=feed.HdSha256;}
  /// <summary>Removes the HD graphics trees and their install marker.</summary>
  public void UninstallHdPack(string remasteredRoot){
   remasteredRoot=Path.GetFullPath(remasteredRoot);
   foreach(string name in HdTrees){
    string folder=Path.Combine(remasteredRoot,name);
    if(Directory.Exists(folder))Directory.Delete(folder,true);}
   string marker=Path.Combine(remasteredRoot,HdMarker);
   if(File.Exists(marker))File.Delete(marker);}
  /// <summary>Extracts in-app TIE Fighter 1998 game files into the launcher's
  /// writable asset root. The archive carries collectors_cd/ for the engine's base path
  /// plus remastered/, which STRINGS.DAT detection requires.</summary>
  public void InstallGameData(string zipPath,string gameDataRoot){
   gameDataRoot=Path.GetFullPath(gameDataRoot);
   if(Directory.Exists(gameDataRoot)&&Directory.EnumerateFileSystemEntries(gameDataRoot).Any())throw new InvalidDataException("Game files already exist at "+gameDataRoot+".");
   NoLinks(Path.GetDirectoryName(gameDataRoot));
   string staging=gameDataRoot+".staging-"+Guid.NewGuid().ToString("N");
   Directory.CreateDirectory(staging);
   try{
    using(var zip=ZipFile.OpenRead(zipPath)){
     long expanded=0;
     foreach(ZipArchiveEntry entry in zip.Entries)expanded=checked(expanded+entry.Length);
     // Totals come from entry headers and are checked (8 GiB, 40000 entries) before anything is
     // extracted.
     if(expanded>8589934592L||zip.Entries.Count>40000)throw new InvalidDataException("Game file archive is too large.");
     var drive=new DriveInfo(Path.GetPathRoot(staging));
     if(drive.AvailableFreeSpace<expanded+64L*1024*1024)throw new IOException("Not enough free space for the game files.");
     foreach(ZipArchiveEntry entry in zip.Entries){
      string name=entry.FullName.Replace('\\','/');
      if(name.EndsWith("/"))continue;
      string[] parts=name.Split('/');
      if(parts.Length<2||(parts[0]!="collectors_cd"&&parts[0]!="remastered"))throw new InvalidDataException("Game file archive has an unexpected path.");
      if(parts[0]=="remastered"&&(parts[1]=="remaster"||parts[1]=="tie_remaster"))throw new InvalidDataException("Game file archive must not contain the HD pack.");
      // Only regular files or entries without a POSIX type are allowed; directory entries were
      // already skipped by their trailing slash.
      int mode=(entry.ExternalAttributes>>16)&0xF000;if(mode!=0&&mode!=0x8000)throw new InvalidDataException("Links are not allowed in game files.");
      // ChildPath applies the per-segment name checks and keeps the target inside staging.
      string target=ChildPath(staging,name);Directory.CreateDirectory(Path.GetDirectoryName(target));
      using(var input=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew)){
       input.CopyTo(output);if(output.Length!=entry.Length)throw new InvalidDataException("Truncated game file.");}
     }}
    if(!File.Exists(Path.Combine(staging,"remastered","STRINGS.DAT")))throw new InvalidDataException("Game file archive is missing remastered/STRINGS.DAT.");
    File.WriteAllText(Path.Combine(staging,DataMarker),"1\n",new UTF8Encoding(false));
    // The non-recursive delete removes only the empty folder verified at the start, so the move
    // can take its name.
    if(Directory.Exists(gameDataRoot))Directory.Delete(gameDataRoot);
    Directory.Move(staging,gameDataRoot);}
   finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}}
  public static bool GameDataWasDownloaded(string gameDataRoot){return File.Exists(Path.Combine(gameDataRoot,DataMarker));}
  /// <summary>Copies a detected local TIE Fighter 1998 install into the writable asset root so
  /// the in-app HD download can merge its graphics into it. Skips the launcher's own HD folders
  /// (it downloads its own copy), linked entries and dot-prefixed files; the local files are never moved.</summary>
  public void CopyGameData(string sourceRemastered,string gameDataRoot){
   sourceRemastered=Path.GetFullPath(sourceRemastered);gameDataRoot=Path.GetFullPath(gameDataRoot);
   if(!File.Exists(Path.Combine(sourceRemastered,"STRINGS.DAT")))throw new InvalidDataException("No TIE Fighter 1998 files at "+sourceRemastered+".");
   if(Directory.Exists(gameDataRoot)&&Directory.EnumerateFileSystemEntries(gameDataRoot).Any())throw new InvalidDataException("Game files already exist at "+gameDataRoot+".");
   NoLinks(Path.GetDirectoryName(gameDataRoot));
   // Gather the files first so the size can be checked before anything is copied.
   var files=new List<string>();long total=0;
   // Iterative depth-first walk using an explicit stack instead of recursion.
   var stack=new Stack<string>();stack.Push(sourceRemastered);
   while(stack.Count>0){
    string folder=stack.Pop();
    foreach(string subfolder in Directory.GetDirectories(folder)){
     string name=Path.GetFileName(subfolder);
     // HD tree names are skipped only directly under the source root, not deeper.
     if(string.Equals(folder,sourceRemastered,StringComparison.OrdinalIgnoreCase)&&Array.Exists(HdTrees,delegate(string t){return string.Equals(t,name,StringComparison.OrdinalIgnoreCase);}))continue;
     if((File.GetAttributes(subfolder)&FileAttributes.ReparsePoint)!=0)continue;
     stack.Push(subfolder);}
    foreach(string file in Directory.GetFiles(folder)){
     if(Path.GetFileName(file).StartsWith(".",StringComparison.Ordinal))continue;
     if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)continue;
     files.Add(file);total+=new FileInfo(file).Length;}}
   // Size and count are checked on the gathered list before any file is copied.
   if(total>8589934592L||files.Count>40000)throw new InvalidDataException("The TIE Fighter folder is too large to copy.");
   Directory.CreateDirectory(Path.GetDirectoryName(gameDataRoot));
   var drive=new DriveInfo(Path.GetPathRoot(gameDataRoot));
   if(drive.AvailableFreeSpace<total+64L*1024*1024)throw new IOException("Not enough free space to copy the game files for HD.");
   string staging=gameDataRoot+".staging-"+Guid.NewGuid().ToString("N");
   string stagedRemastered=Path.Combine(staging,"remastered");
   try{
    long copied=0;
    foreach(string file in files){
     // Keeps the path relative to the source: C:\G\remastered\a\b.dat goes to
     // staging\remastered\a\b.dat.
     string target=Path.Combine(stagedRemastered,file.Substring(sourceRemastered.Length).TrimStart(Path.DirectorySeparatorChar));
     Directory.CreateDirectory(Path.GetDirectoryName(target));
     // File.Copy without overwrite; the staging folder is new, so targets do not exist yet.
     File.Copy(file,target);copied+=new FileInfo(file).Length;
     if(total>0)Progress((int)(copied*100/total));}
    // The copy marker records the full source path it was copied from.
    File.WriteAllText(Path.Combine(staging,CopyMarker),sourceRemastered+"\n",new UTF8Encoding(false));
    if(Directory.Exists(gameDataRoot))Directory.Delete(gameDataRoot);
    Directory.Move(staging,gameDataRoot);}
   finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}}
  public static bool GameDataWasCopied(string gameDataRoot){return File.Exists(Path.Combine(gameDataRoot,CopyMarker));}
 }
}
