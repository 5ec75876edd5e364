/*
 * Installs a zip payload into a target folder without touching the current installation until the
 * new copy has been fully checked. Every manifest-listed file is extracted into a sibling staging
 * folder and verified through Integrity, and then the whole staged tree must pass
 * VerifyPlayableAsync. Only after that is an existing target renamed to a backup and the staging
 * folder renamed into its place. Progress reaches 85 during extraction, 90 before the swap and 100
 * at the end. If anything fails after the swap, the old folder is moved back, and the finally
 * block removes any leftover staging folder.
 */
using System.IO.Compression;
using System.Text.Json;

namespace NorroNix.ClientCore;
public sealed record InstallProgress(int Percent,string Message);
public sealed record InstallResult(string Target,string? Backup);
public static class InstallerEngine
{
    /// <summary>
    /// The payload stream stays open for the caller. Finalize runs after the swap without the
    /// cancellation token, and an exception from it rolls the swap back.
    /// </summary>
    public static async Task<InstallResult> InstallAsync(Stream payload,string target,IProgress<InstallProgress>? progress=null,CancellationToken ct=default,Func<string,Task>? finalize=null)
    {
        // Normalising and trimming the trailing separator gives "D:\Game\" and "D:\Game" the same
        // parent, so the staging and backup names below become siblings of the target rather than
        // children.
        target=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        var parent=Path.GetDirectoryName(target) ?? throw new InvalidOperationException("Choose a dedicated game folder.");
        // A drive root is refused because the staging and backup folders must sit beside the
        // target.
        if(target.Equals(Path.GetPathRoot(target),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Choose a dedicated game folder.");
        // A non-empty folder is accepted only when it already holds NorroNix.exe, so an unrelated
        // folder is never moved into a backup.
        if(Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() && !File.Exists(Path.Combine(target,"NorroNix.exe")))
            throw new InvalidOperationException("The selected folder contains other files. Choose an empty folder or an existing NorroNix installation.");
        Directory.CreateDirectory(parent);
        // Reparse points on the parent or target are refused so the renames and the recursive
        // delete act on real folders.
        if (((File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0) || (Directory.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0))
            throw new InvalidOperationException("Linked installation folders are not supported.");
        // Staging and backup share the target's parent, so each Directory.Move below is a rename
        // on one volume.
        var staging=target+".install-"+Guid.NewGuid().ToString("N");
        // The local time stamp plus the first 8 hex digits of a new GUID keeps two backups made in
        // the same second apart.
        var backup=target+".backup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8];
        // movedOld and promoted record how far the swap got, so the catch block undoes only the
        // steps that actually happened.
        bool movedOld=false;
        bool promoted=false;
        Directory.CreateDirectory(staging);
        try
        {
            using var archive=new ZipArchive(payload,ZipArchiveMode.Read,true);
            var manifestEntry=archive.GetEntry("installation-manifest.json") ?? throw new InvalidDataException("The installer payload is missing its manifest.");
            Manifest manifest;
            using(var input=manifestEntry.Open())
                manifest=await JsonSerializer.DeserializeAsync<Manifest>(input,Integrity.JsonOptions,ct) ?? throw new InvalidDataException("Invalid installation manifest.");
            // Paths, duplicates, sizes and hash formats are all checked before any file is
            // written.
            Integrity.ValidateManifest(manifest,staging);
            foreach(var required in new[]{"NorroNix.exe","installed-manifest.json","launcher.json"})
                if(!manifest.Files.Any(f=>f.Path.Equals(required,StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Missing installer component: "+required);
            var expected=manifest.Files.ToDictionary(f=>f.Path,StringComparer.OrdinalIgnoreCase);
            var extracted=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total=manifest.Files.Sum(f=>f.Size), done=0;
            var drive=new DriveInfo(Path.GetPathRoot(staging)!);
            // Requires the sum of declared sizes plus a 100 MiB margin, for example 2 GiB of files
            // needs 2 GiB + 100 MiB free on the staging drive.
            if(drive.AvailableFreeSpace<total+100*1024*1024) throw new IOException("Not enough free space to extract and validate the game.");
            foreach(var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Directory entries end in '/'; the manifest entry is matched by exact,
                // case-sensitive name.
                if(entry.FullName=="installation-manifest.json"||entry.FullName.EndsWith('/'))continue;
                // Resolving first makes an unsafe entry name throw even when it is not listed in
                // the manifest.
                var output=Integrity.Resolve(staging,entry.FullName);
                // Rejects unlisted names, a second entry whose name differs only in case, and any
                // uncompressed length that differs from the manifest size.
                if(!expected.TryGetValue(entry.FullName,out var item) || !extracted.Add(entry.FullName) || entry.Length!=item.Size)
                    throw new InvalidDataException("Unexpected archive entry: "+entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                using(var input=entry.Open())
                using(var file=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,true))
                    await input.CopyToAsync(file,ct);
                // The file is hashed again from disk, so an archive entry that decompresses to the
                // wrong content fails here.
                if(!await Integrity.MatchesAsync(staging,item,ct)) throw new InvalidDataException("Extraction verification failed: "+entry.FullName);
                // With total 1000 and done 500, this reports 500*85/1000 = 42; Math.Max keeps an
                // all-zero-size manifest from dividing by zero.
                done+=item.Size; progress?.Report(new InstallProgress((int)(done*85/Math.Max(total,1)),"Installing "+entry.FullName));
            }
            // Every manifest file must have appeared in the archive.
            if(extracted.Count!=expected.Count) throw new InvalidDataException("Incomplete installer archive.");
            await Integrity.VerifyPlayableAsync(staging,ct);
            progress?.Report(new InstallProgress(90,"Files verified. Backing up the existing installation…"));
            // This is the last cancellation check, so once the swap starts it is never interrupted
            // by the token.
            ct.ThrowIfCancellationRequested();
            // The old folder has to leave the target path before the staging folder can be renamed
            // into it.
            if(Directory.Exists(target)){Directory.Move(target,backup);movedOld=true;}
            Directory.Move(staging,target);
            promoted=true;
            if(finalize!=null) await finalize(target);
            progress?.Report(new InstallProgress(100,"Installation complete."));
            return new InstallResult(target,movedOld?backup:null);
        }
        catch(Exception ex)
        {
            try
            {
                // Moving the promoted folder back into the staging path lets the finally block
                // delete it, which frees the target name for restoring the backup.
                if(promoted&&Directory.Exists(target))Directory.Move(target,staging);
                if(movedOld)Directory.Move(backup,target);
            }catch(Exception recovery){throw new IOException($"Installation failed: {ex.Message}. Automatic restoration failed: {recovery.Message}. Your backup is at {backup}.",new AggregateException(ex,recovery));}
            // The original exception is rethrown unchanged.
            throw;
        }
        finally { if(Directory.Exists(staging))Directory.Delete(staging,true); }
    }
}
