/*
 * Runs an updater that picks its mode from command-line flags: it writes a chunk index, hands off
 * to the player/game or portable launcher updaters, recovers a pending transaction, or installs a
 * signed package. An install reads a size-capped signed manifest and verifies it with either
 * production or local test trust. It can wait for a named parent process to exit, then passes the
 * package to an update transaction whose callback smoke-starts the installed executable and stores
 * evidence. Install and recovery outcomes, including exceptions caught in Main, end as a JSON
 * report under the workspace's updates folder.
 */
using Garvira.Desktop.Shared;
using System.Diagnostics;
using System.Text.Json;
using System.Security.Cryptography;

internal class Program
{
    /// <summary>
    /// Returns 0 on success and 1 when flags are rejected or an exception is caught; the catch
    /// replaces the report with ok=false and the message.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Hostile public releases must not be able to enable local test signing.
        if (args.Contains("--local-test-signing")
            && (!args.Contains("--test-client-storage")
                || args.Contains("--player-root")
                || args.Contains("--game-root")
                || args.Contains("--launcher-root"))
            || args.Contains("--local-test-signing-verify-only") && (!args.Contains("--local-test-signing") || args.Contains("--recover-only")))
        { Console.Error.WriteLine("Local signing is restricted to the explicit G test installation."); return 1; }
        // Runs only when exactly two arguments are given, and prints the full path of the index
        // file it wrote.
        if (args.Length == 2 && args[0] == "--write-chunk-index") { GameChunks.WriteIndex(args[1]); Console.WriteLine(Path.Combine(Path.GetFullPath(args[1]), "garvira-chunks.json")); return 0; }
        // These delegations happen before any workspace lookup, and player/game flags win over the
        // launcher flag.
        if (args.Contains("--player-root") || args.Contains("--game-root")) return await PlayerGameUpdater.RunAsync(args);
        if (args.Contains("--launcher-root")) return await PortableLauncherUpdater.RunAsync(args);
        // The report path is set before the try block, so the catch has a target even if option
        // parsing fails.
        string workspace = DesktopProfileStore.FindWorkspace(), report = Path.Combine(workspace, "Desktop Shared", "updates", "last-install.json");
        // GetOption returns the argument after a flag, or null when the flag is absent or is the
        // last argument, e.g. args ending in "--product" yield null.
        try{string? GetOption(string name)=>Array.IndexOf(args,name) is var i&&i>=0&&i+1<args.Length?args[i+1]:null;
            if(GetOption("--workspace") is {} ws)workspace=Path.GetFullPath(ws);
            bool testClientStorage=args.Contains("--test-client-storage"),localSigning=args.Contains("--local-test-signing"),localVerifyOnly=args.Contains("--local-test-signing-verify-only");
            // Verify-only runs get their own report name, so they never overwrite the last install
            // report.
            report=Path.Combine(workspace!,"Desktop Shared","updates",localVerifyOnly?"last-local-signature-verification.json":"last-install.json");
            if(localSigning)LocalTestUpdateTrust.AssertScope(workspace);
            // Because report is reassigned first, a failed recovery also lands in
            // last-recovery.json.
            if(args.Contains("--recover-only")){report=Path.Combine(workspace!,"Desktop Shared","updates","last-recovery.json");
                var recoveryProduct=GetOption("--product")??throw new ArgumentException("Recovery requires a product.");
                if(testClientStorage&&recoveryProduct!="Game")throw new InvalidDataException("Only Game supports test storage.");
                var recoveryTx=testClientStorage?UpdateTransaction.ForLocalTestGame(workspace!):new UpdateTransaction(workspace!,recoveryProduct);var recoveryProgress=new InstallationProgress();recoveryProgress.Stage(1);recoveryTx.RecoverPending(recoveryProgress);
                // An existing but empty local test target counts as restored even when the
                // executable is missing.
                var localTargetRestored=testClientStorage&&LocalTestGameStorage.Read(workspace!) is {} localStorage&&Directory.Exists(localStorage.Target)&&!Directory.EnumerateFileSystemEntries(localStorage.Target).Any();
                if(!File.Exists(recoveryTx.Executable)&&!localTargetRestored)throw new IOException("Recovery did not restore the installed executable.");
                Directory.CreateDirectory(Path.GetDirectoryName(report)!);DesktopProfileStore.AtomicWrite(report,JsonSerializer.Serialize(new{ok=true,product=recoveryProduct,controlPlaneRecovered=true,localTargetRestored,at=DateTimeOffset.UtcNow}));return 0;}
            var file=GetOption("--manifest")??throw new ArgumentException("Не указан подписанный пакет.");var package=GetOption("--package")??throw new ArgumentException("Не указан архив обновления.");
            // The size cap of 65536 bytes is checked before the manifest is read into memory.
            if(new FileInfo(file).Length>65536)throw new InvalidDataException("Описание пакета слишком большое.");
            // While held, this read-sharing handle blocks other writers, so the length check, the
            // read and the receipt hash all see the same bytes.
            using var localManifestHold=localSigning?new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read):null;
            if(localManifestHold is not null&&localManifestHold.Length>65536)throw new InvalidDataException("Local envelope is oversized.");var signed=JsonSerializer.Deserialize<SignedArtifact>(File.ReadAllText(file),DesktopProfileStore.JsonOptions)??throw new InvalidDataException("Пустое описание пакета.");
            var artifact=localSigning?LocalTestUpdateTrust.Verify(signed,workspace!):SignedUpdate.Verify(signed);
            // Verify-only stops here and prints the receipt path before any transaction is
            // created, so no install state changes and no report is written.
            if(localSigning){var evidence=VerifyLocalSignature(workspace!,file,package,artifact);
                if(localVerifyOnly){Console.WriteLine(JsonSerializer.Serialize(new{verified=true,stateMutationSkipped=true,receipt=evidence}));return 0;}}
            if(testClientStorage&&artifact.Product!="Game")throw new InvalidDataException("Only Game supports test storage.");
            var tx=testClientStorage?UpdateTransaction.ForLocalTestGame(workspace!):new UpdateTransaction(workspace!,artifact.Product);
            // A missing or non-numeric --parent skips the wait entirely.
            if(int.TryParse(GetOption("--parent"),out var id))
                try{using var parent=Process.GetProcessById(id);
                    // The process with that id must run the same executable the transaction
                    // replaces, compared case-insensitively.
                    if(!string.Equals(parent.MainModule?.FileName,tx.Executable,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Обновляемый процесс не совпадает с приложением.");
                    // ArgumentException means the process is already gone and is ignored; a 30
                    // second timeout throws and fails the install.
                    await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));}catch(ArgumentException){}
            var installationProgress=new InstallationProgress();
            // The callback receives the installed executable and must return true; any exception
            // it throws makes ApplyAsync fail.
            var target=await tx.ApplyAsync(package,artifact,async exe=>
            {
                // Each smoke run gets a unique evidence folder, so logs from repeated attempts
                // never collide.
                var evidence=Path.Combine(workspace!,"Desktop Shared","updates","smoke",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(evidence);
                var psi=new ProcessStartInfo(exe)
                    {UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(exe)!,RedirectStandardOutput=true,RedirectStandardError=true};
                if(artifact.Product=="Game")
                {
                    psi.Environment["GARVIRA_CHARACTER_SMOKE_DIRECTORY"]=evidence;
                    foreach(var part in new[]{"--headless","--log-file",Path.Combine(evidence,"engine.log"),"--","--garvira-mode","character-package-smoke"})
                        psi.ArgumentList.Add(part);
                }
                else{psi.ArgumentList.Add("--ui-smoke");psi.ArgumentList.Add("--ui-report-dir");psi.ArgumentList.Add(evidence);}
                using var p=Process.Start(psi)!;
                // Both streams are drained concurrently before waiting, so a full output pipe
                // cannot stall the child.
                var stdout=p.StandardOutput.ReadToEndAsync();
                var stderr=p.StandardError.ReadToEndAsync();
                // Only local-test Game builds use the I/O watchdog, which feeds observed byte
                // counts into the install progress.
                var observedStartup=artifact.Product=="Game"&&artifact.LocalTestsOnly;
                // Outside the watchdog, the Game gets 180 seconds and other products get 45
                // seconds to exit.
                var startupDeadline=artifact.Product=="Game"?TimeSpan.FromMinutes(3):TimeSpan.FromSeconds(45);
                var timedOut=false;StartupIoResult? activity=null;
                try{if(observedStartup)activity=await StartupIoWatchdog.WaitAsync(p,TimeSpan.FromMinutes(3),bytes=>installationProgress.Advance(bytes,0));
                    else try{await p.WaitForExitAsync().WaitAsync(startupDeadline);}catch(TimeoutException){timedOut=true;}}
                finally{if(!p.HasExited){p.Kill(true);await p.WaitForExitAsync();}}
                // In watchdog mode the timeout verdict comes only from its idle flag.
                if(observedStartup)timedOut=activity!.IdleTimedOut;
                // Не теряем stdout/stderr: они уйдут в доказательства.
                await File.WriteAllTextAsync(Path.Combine(evidence,"stdout.log"),await stdout);
                await File.WriteAllTextAsync(Path.Combine(evidence,"stderr.log"),await stderr);
                // The record holds either the fixed deadline or the 180 second watchdog maximum,
                // never both.
                DesktopProfileStore.AtomicWrite(Path.Combine(evidence,"result.json"),
                    JsonSerializer.Serialize(new{exitCode=p.ExitCode,timedOut,startupDeadlineSeconds=observedStartup?null:(int?)startupDeadline.TotalSeconds,startupMaximumSeconds=observedStartup?(int?)180:null,diskProgress=observedStartup,startupIo=activity,remoteBootstrapForbidden=true,executable=exe,at=DateTimeOffset.UtcNow}));
                // A timeout or a nonzero exit code fails the callback and keeps the evidence path
                // in the message.
                if(timedOut||p.ExitCode!=0) throw new IOException("Installed startup check failed; evidence: "+evidence);
                return true;
            },installationProgress);
            // Only normal Game installs repoint the desktop profile to the installed client; test
            // storage leaves the profile untouched.
            if(artifact.Product=="Game"&&!testClientStorage){var s=new DesktopProfileStore(workspace!);s.Save(s.Load() with{ClientRoot="GARVIRA Game/current",ClientExecutable="GARVIRA.exe",ServerExecutable="GARVIRA.exe"});}
            // Local-signing reports add test markers and the trust anchor hash to the usual
            // fields.
            Directory.CreateDirectory(Path.GetDirectoryName(report)!);DesktopProfileStore.AtomicWrite(report,localSigning?JsonSerializer.Serialize(new{ok=true,artifact.Product,artifact.Version,executable=target,at=DateTimeOffset.UtcNow,localTestsOnly=true,testRoot=@"G:\GarviraTest",trustAnchorSha256=LocalTestUpdateTrust.PublicAnchorSha256}):JsonSerializer.Serialize(new{ok=true,artifact.Product,artifact.Version,executable=target,at=DateTimeOffset.UtcNow}));
            // Non-Game products are relaunched through the shell unless --no-restart is given.
            if(artifact.Product!="Game"&&!args.Contains("--no-restart"))Process.Start(new ProcessStartInfo(tx.Executable){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(tx.Executable)!});
            return 0;
        }catch(Exception ex){Directory.CreateDirectory(Path.GetDirectoryName(report)!);DesktopProfileStore.AtomicWrite(report,JsonSerializer.Serialize(new{ok=false,error=ex.Message,at=DateTimeOffset.UtcNow}));return 1;}
    }
    /// <summary>
    /// Binds the verified envelope to its release folder and returns the path of a receipt that
    /// records its hash.
    /// </summary>
    internal static string VerifyLocalSignature(string workspace, string manifestPath, string packagePath, UpdateArtifact artifact)
    {
        // The trailing separator keeps the prefix check from matching a sibling folder such as
        // "releases-old".
        var releases=Path.GetFullPath(Path.Combine(workspace,"Desktop Shared","releases"))+Path.DirectorySeparatorChar;var manifest=Path.GetFullPath(manifestPath);var releaseDir=Path.GetDirectoryName(manifest)!;var package=Path.GetFullPath(packagePath);
        // The manifest must be <workspace>/Desktop Shared/releases/<dir>/Game.signed.json with
        // Game.zip beside it, and artifact.Package must equal "../Desktop
        // Shared/releases/<dir>/Game.zip".
        if(!manifest.StartsWith(releases,StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetDirectoryName(releaseDir),Path.TrimEndingDirectorySeparator(releases),StringComparison.OrdinalIgnoreCase)||Path.GetFileName(manifest)!="Game.signed.json"
            ||!package.Equals(Path.Combine(releaseDir,"Game.zip"),StringComparison.OrdinalIgnoreCase)||artifact.Package!="../Desktop Shared/releases/"+Path.GetFileName(releaseDir)+"/Game.zip")
            throw new InvalidDataException("Local signature verification requires the normal release sibling files.");
        // Walks from the manifest up through every ancestor to the root and rejects any reparse
        // point on the way.
        for(var link=manifest;link!=null;link=Path.GetDirectoryName(link))if((File.GetAttributes(link)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Linked local verification input.");
        // The receipt text has no timestamp, so repeated verification of the same envelope
        // produces identical text.
        var json=JsonSerializer.Serialize(new{schema="garvira.local-test-game-envelope-verification.v1",client=true,installedTest=true,realRoot=@"E:\GARVIRA",testScope=@"G:\GarviraTest",product=artifact.Product,localTestsOnly=true,production=false,envelopeSha256=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(manifest))),trustAnchorSha256=LocalTestUpdateTrust.PublicAnchorSha256,localTestPolicySha256=artifact.LocalTestPolicySha256});
        var receipt=Path.Combine(releaseDir,"Game.local-test-verification.json");
        // An existing receipt must match byte for byte; otherwise CreateNew fails if another
        // writer creates the file first, and Flush(true) pushes the bytes to disk.
        if(File.Exists(receipt)){if(File.ReadAllText(receipt)!=json)throw new InvalidDataException("Existing local verification receipt differs.");}
        else{using var file=new FileStream(receipt,FileMode.CreateNew,FileAccess.Write,FileShare.None);var bytes=System.Text.Encoding.UTF8.GetBytes(json);file.Write(bytes);file.Flush(true);}
        return receipt;
    }
}
