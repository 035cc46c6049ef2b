/*
 * Judges whether an export process is still making real progress, from its console lines and from
 * the growing sizes of its output files. ObserveLine, and ObserveLength fed by Poll, each count an
 * advance and stamp its caller-supplied elapsed time under one shared lock. Failure checks those
 * two values against a start-up limit and an idle limit. Event and Save write the same counters
 * out as a prefixed JSON line or a JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Garvira.Desktop;

public sealed class ExportProgressWatch
{
    public const string Prefix = "GARVIRA_EXPORT_PROGRESS ";
    public const string InputPrefix = "GARVIRA_EXPORT_INPUT_PROGRESS ";
    /// <summary>
    /// High-water marks per task percent and per output file; file keys ignore case. advances
    /// counts every rise from any source, while the other counters track one kind each.
    /// </summary>
    private readonly object gate = new(); private readonly Dictionary<string,int> percentages=new(StringComparer.Ordinal); private readonly HashSet<string> done=new(StringComparer.Ordinal), files=new(StringComparer.Ordinal); private readonly Dictionary<string,long> lengths=new(StringComparer.OrdinalIgnoreCase); private long advances,percentageSteps,outputBytes,inputBytes; private double lastAdvance;
    private static readonly System.Text.RegularExpressions.Regex Progress=new(@"^\[\s*(?<percent>[0-9]{1,3})%\s*\]\s+(?<task>first_scan_filesystem|update_scripts_classes|dotnet_publish_project|savepack)\s+\|(?<detail>.*)$",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
    private static readonly System.Text.RegularExpressions.Regex Done=new(@"^\[\s*DONE\s*\]\s+(?<task>first_scan_filesystem|update_scripts_classes|dotnet_publish_project|savepack)\s*$",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
    private static readonly System.Text.RegularExpressions.Regex Color=new(@"\x1B\[[0-9;]*m",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Only growth counts: a file seen at 100 then 250 bytes adds 150, bringing outputBytes to 250.
    /// An equal or smaller length is ignored and keeps the old mark.
    /// </summary>
    public bool ObserveLength(string path,long length,double elapsedSeconds){if(length<=0)return false;lock(gate){lengths.TryGetValue(path,out var old);if(length<=old)return false;lengths[path]=length;outputBytes+=length-old;advances++;lastAdvance=elapsedSeconds;return true;}}
    /// <summary>
    /// One exporter output line, colour codes stripped. A task's percent counts as a step when it
    /// rises above its highest so far, a savepack detail names a packed file, a DONE line completes
    /// its task, and an InputPrefix line carries the input bytes read so far as a decimal number.
    /// Each rise is an advance, as in ObserveLength.
    /// </summary>
    public bool ObserveLine(string line,double elapsedSeconds){line=Color.Replace(line,"").TrimEnd();var rose=false;lock(gate){
        // NumberStyles.None rejects signs and spaces, and the value must exceed the last one read.
        if(line.StartsWith(InputPrefix,StringComparison.Ordinal)){if(long.TryParse(line.AsSpan(InputPrefix.Length),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var read)&&read>inputBytes){inputBytes=read;rose=true;}}
        else if(Progress.Match(line) is {Success:true} progress){var task=progress.Groups["task"].Value;var percent=int.Parse(progress.Groups["percent"].Value,System.Globalization.CultureInfo.InvariantCulture);percentages.TryGetValue(task,out var old);if(percent>old){percentages[task]=percent;percentageSteps++;rose=true;}if(task=="savepack"&&progress.Groups["detail"].Value.Trim() is {Length:>0} packed&&files.Add(packed))rose=true;}
        else if(Done.Match(line) is {Success:true} finished)rose=done.Add(finished.Groups["task"].Value);
        if(rose){advances++;lastAdvance=elapsedSeconds;}return rose;}}
    /// <summary>
    /// The share flags let the file be read while the exporter still writes or replaces it. A
    /// missing or locked file is skipped, and the next poll tries again.
    /// </summary>
    public void Poll(string directory,double elapsedSeconds){foreach(var name in new[]{"GARVIRA.exe","GARVIRA.pck"}){var p=Path.Combine(directory,name);try{if(!File.Exists(p))continue;using var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);ObserveLength(name,s.Length,elapsedSeconds);}catch(IOException){}catch(UnauthorizedAccessException){}}}
    /// <summary>
    /// With initialSeconds 30 and idleSeconds 60: no advance by 30s gives
    /// no-initial-export-progress; a last advance at 100s gives no-real-export-progress from 160s
    /// on.
    /// </summary>
    public string? Failure(double elapsedSeconds,int initialSeconds,int idleSeconds) { lock(gate) { return advances == 0 ? elapsedSeconds >= initialSeconds ? "no-initial-export-progress" : null : elapsedSeconds - lastAdvance >= idleSeconds ? "no-real-export-progress" : null; } }
    public string Event(){lock(gate)return Prefix+System.Text.Json.JsonSerializer.Serialize(new{schemaVersion=1,packedFiles=files.Count,percentageSteps,outputBytes,completedTasks=done.Count,inputBytes});}
    /// <summary>
    /// Adds the advance count, high-water maps and idle time to the Event counters;
    /// totalDurationLimit is always written as false.
    /// </summary>
    public void Save(string path,string reason,double elapsedSeconds,int pid){lock(gate)File.WriteAllText(path,System.Text.Json.JsonSerializer.Serialize(new{schemaVersion=1,reason,processId=pid,elapsedSeconds,totalDurationLimit=false,advances,packedFiles=files.Count,percentageSteps,outputBytes,completedTasks=done.Count,inputBytes,outputHighWaterBytes=lengths,taskHighWaterPercent=percentages,lastAdvanceSeconds=lastAdvance,idleSeconds=elapsedSeconds-lastAdvance,utc=DateTimeOffset.UtcNow}));}
}
