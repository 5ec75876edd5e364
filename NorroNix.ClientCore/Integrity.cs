/*
 * Checks client file trees against JSON manifests of relative paths, sizes and SHA-256 hashes.
 * Resolve turns a forward-slash relative path into an absolute path under a root, rejecting names
 * that could escape it, name a reserved Windows device, or pass through a reparse point; the
 * manifest and file checks all go through it. ValidateManifest checks a manifest's shape,
 * MatchesAsync and VerifyAsync compare files on disk, and VerifyPlayableAsync adds the
 * required-file list and client profile rules. SaveManifestAsync replaces installed-manifest.json
 * through a temporary file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace NorroNix.ClientCore;
/// <summary>
/// Defaults are empty, so a manifest missing version or files fails ValidateManifest.
/// </summary>
public sealed class Manifest { [JsonPropertyName("version")] public string Version{get;set;}=""; [JsonPropertyName("files")] public List<ManifestItem> Files{get;set;}=new(); }
public sealed class ManifestItem { [JsonPropertyName("size")] public long Size{get;set;} [JsonPropertyName("path")] public string Path{get;set;}=""; [JsonPropertyName("sha256")] public string Sha256{get;set;}=""; }
/// <summary>
/// Binds by property name through the case-insensitive JsonOptions; because ServerProtocol defaults
/// to the one value VerifyPlayableAsync accepts, a profile without that key still passes that
/// check.
/// </summary>
public sealed class ClientProfile
{
    public bool ProtocolConfirmed{get;set;}
    public string Protocol{get;set;}="";
    public string ServerProtocol{get;set;}="2008-09-10aSakexe";
    public string Executable{get;set;}="";
    public string Arguments{get;set;}="";
    public string Sha256{get;set;}="";
}
public static class Integrity
{
    /// <summary>
    /// Case-insensitive names let ClientProfile's PascalCase properties bind to camelCase keys;
    /// indenting affects what SaveManifestAsync writes.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions=new(){PropertyNameCaseInsensitive=true,WriteIndented=true};
    /// <summary>
    /// Paths use forward slashes, matching the form manifest entries are compared in.
    /// </summary>
    public static readonly string[] RequiredFiles={"Ragexe.exe","Setup.exe","data.grf","DATA.INI","data/clientinfo.xml","data/sclientinfo.xml","client-profile.json","binkw32.dll","Mss32.dll","granny2.dll","ijl15.dll"};
    public static string Resolve(string root,string relative)
    {
        // Rejects backslashes, colons, rooted paths, empty or dot segments (so "a//b" and
        // "data/../x" fail), segments ending in a dot or space, and wildcard, pipe or NUL
        // characters.
        if(string.IsNullOrWhiteSpace(relative)||relative.Contains('\\')||relative.Contains(':')||relative.StartsWith('/')||relative.Split('/').Any(p=>p is ""or "."or".."||p.EndsWith('.')||p.EndsWith(' ')||p.IndexOfAny(new[]{'<','>','|','?','*','\0'})>=0))
            throw new InvalidDataException("Unsafe file path: "+relative);
        foreach(var part in relative.Split('/'))
        {
            // Only the text before the first dot is checked, so "con.txt" yields "CON" and is
            // refused.
            var name=part.Split('.')[0].ToUpperInvariant();
            bool unsafeOnWindows=part.Any(c=>c<' '||c=='"')||name=="CON"||name=="PRN"||name=="AUX"||name=="NUL";
            // Only COM1 to COM9 and LPT1 to LPT9 match here, while "COM0" and "COM10" pass.
            if(!unsafeOnWindows && name.Length==4 && (name.StartsWith("COM")||name.StartsWith("LPT"))) {char c=name[3]; if(c>='1'&&c<='9')unsafeOnWindows=true;}
            if(unsafeOnWindows) throw new InvalidDataException("Unsafe Windows file path: "+relative);
        }
        // The appended separator stops root "D:\Game" from accepting a sibling such as
        // "D:\Game2\x".
        var full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        var output=Path.GetFullPath(Path.Combine(full,relative.Replace('/',Path.DirectorySeparatorChar)));
        if(!output.StartsWith(full,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File outside client directory.");
        // Walks from the output's folder up to the root itself; folders that do not exist yet are
        // skipped.
        for(var p=Path.GetDirectoryName(output);p!=null&&p.Length>=full.TrimEnd(Path.DirectorySeparatorChar).Length;p=Path.GetDirectoryName(p))
            if(Directory.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Linked directories are not supported.");
        if(File.Exists(output)&&(File.GetAttributes(output)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Linked files are not supported.");
        return output;
    }
    public static void ValidateManifest(Manifest manifest,string root)
    {
        if(string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files.Count==0) throw new InvalidDataException("Empty client manifest.");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Resolve is called only for its checks. An entry also fails on a case-insensitive
        // duplicate path, a negative size, or a hash that is not 64 hex digits.
        foreach(var file in manifest.Files) { Resolve(root,file.Path); if(!seen.Add(file.Path)||file.Size<0||file.Sha256.Length!=64||!file.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid manifest entry: "+file.Path); }
    }
    public static async Task<string> Sha256Async(string path,CancellationToken ct=default)
    {
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,true);
        // ToHexString returns uppercase, so every comparison against manifest hashes ignores case.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream,ct));
    }
    public static async Task<bool> MatchesAsync(string root,ManifestItem item,CancellationToken ct=default)
    {
        // The size test short-circuits, so a file of the wrong length is never hashed.
        var path=Resolve(root,item.Path); return File.Exists(path)&&new FileInfo(path).Length==item.Size&&string.Equals(await Sha256Async(path,ct),item.Sha256,StringComparison.OrdinalIgnoreCase);
    }
    public static async Task VerifyAsync(string root,Manifest manifest,CancellationToken ct=default)
    {
        ValidateManifest(manifest,root);
        // Stops at the first missing or mismatched file.
        foreach(var item in manifest.Files) if(!await MatchesAsync(root,item,ct)) throw new InvalidDataException("Missing or damaged file: "+item.Path);
    }
    public static async Task<ClientProfile> VerifyPlayableAsync(string root,CancellationToken ct=default)
    {
        // The manifest file is opened with Path.Combine directly, not through Resolve.
        var managed=JsonSerializer.Deserialize<Manifest>(await File.ReadAllTextAsync(Path.Combine(root,"installed-manifest.json"),ct),JsonOptions) ?? throw new InvalidDataException("Missing installation manifest.");
        foreach(var required in RequiredFiles) if(!managed.Files.Any(f=>f.Path.Equals(required,StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Required file not indexed: "+required);
        await VerifyAsync(root,managed,ct);
        var text=await File.ReadAllTextAsync(Path.Combine(root,"client-profile.json"),ct);
        var profile=JsonSerializer.Deserialize<ClientProfile>(text,JsonOptions) ?? throw new InvalidDataException("Missing client profile.");
        // The profile must list exactly the accepted protocol strings, name Ragexe.exe, be
        // confirmed, and carry the current hash of that executable, so replacing the executable
        // after install fails this check.
        if((profile.Protocol is not("2008-09-10aSakexe"or"2008-11-13aSakexe")) || profile.ServerProtocol!="2008-09-10aSakexe" || profile.Executable!="Ragexe.exe" || !profile.ProtocolConfirmed || !string.Equals(await Sha256Async(Path.Combine(root,"Ragexe.exe"),ct),profile.Sha256,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The original executable has not been validated for the NorroNix protocol.");
        return profile;
    }
    public static async Task SaveManifestAsync(string root,Manifest manifest,CancellationToken ct=default)
    {
        // The GUID-named temporary file sits in the same folder, so the replacing move is a single
        // rename; the finally block removes the temporary file if the write or move failed.
        var path=Path.Combine(root,"installed-manifest.json"); var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{ await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(manifest,JsonOptions),ct); File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
