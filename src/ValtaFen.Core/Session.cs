/*
 * Holds one interview's transcript segments, conversation turns and generated notes. Final picks
 * the latest finalized segments, and Subtitles, FinalWithin and ApplyNotes all build on it.
 * ApplyNotes accepts notes only when they match the current transcript revision and cite recent
 * final segments.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Net.Http;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Channels;using System.Threading.Tasks;
namespace ValtaFen.Core;
public sealed record Turn(string Role,string Text);
/// <summary>
/// Pairs the interrupted question as a user turn with its partial answer as an assistant turn.
/// </summary>
public sealed record InterruptedAnswer(string Question,string Text,ImageContext[]Images){public Turn[] ContextTurns()=>new[]{new Turn("user",Wire.Bound(Question,4000)),new Turn("assistant",Wire.Tail(Text,8000))};}
public sealed class Session{
 public Guid ID{get;init;}=Guid.NewGuid();public DateTimeOffset Created{get;init;}=DateTimeOffset.UtcNow;public string Title{get;set;}="";public List<Segment>Segments{get;init;}=new();public int Revision{get;set;}
 public List<Turn>Turns{get;init;}=new();public string UserNotes{get;set;}="";public bool ServerCreated{get;set;}public bool Finalized{get;set;}public bool Interrupted{get;set;}public Notes Notes{get;set;}public double DurationSeconds{get;set;}
 public void ApplyNotes(Notes notes,int requestedRevision){
  // Both the session and the notes must carry the revision the caller requested, so notes built
  // from an older transcript are rejected.
  if(Revision!=requestedRevision||notes.TranscriptRevision!=requestedRevision)throw new UserError("The saved interview changed while notes were being generated.");
  var evidence=Final(3000).Select(s=>s.ID).ToHashSet();
  // Any null list, item without sources, unparseable ID or ID outside the last 3000 final segments
  // rejects the whole set, leaving Notes unchanged.
  if(notes.Points==null||notes.Actions==null||notes.Points.Concat(notes.Actions).Any(item=>item?.SourceIDs==null||item.SourceIDs.Length==0||item.SourceIDs.Any(id=>!Guid.TryParse(id,out var parsed)||!evidence.Contains(parsed))))throw new UserError("The generated notes contain an invalid transcript reference.");
  Notes=notes;
 }
 public string Subtitles()=>string.Join("\n\n",Final(3000).OrderBy(item=>item.StartMS).Select((item,index)=>$"{index+1}\n{Stamp(item.StartMS)} --> {Stamp(item.EndMS)}\n{item.CorrectedText??item.Text}"))+"\n";
 /// <summary>
 /// Values are clamped to 0 through 24 hours, so 3723004 ms gives 01:02:03,004.
 /// </summary>
 static string Stamp(long milliseconds){var t=TimeSpan.FromMilliseconds(Math.Clamp(milliseconds,0,86400000));return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";}
 /// <summary>
 /// Orders by end time, then start time, and keeps only the last max segments.
 /// </summary>
 public List<Segment>Final(int max=300)=>Segments.Where(s=>s.Final).OrderBy(s=>s.EndMS).ThenBy(s=>s.StartMS).TakeLast(max).ToList();
 /// <summary>
 /// The window counts back from the latest end time, so a last end of 90000 with 30000 drops
 /// segments ending before 60000.
 /// </summary>
 public List<Segment>FinalWithin(long milliseconds){var all=Final();if(all.Count==0)return all;var cutoff=all[^1].EndMS-milliseconds;all.RemoveAll(item=>item.EndMS<cutoff);return all;}
}
public sealed record Segment(Guid ID,string Track,long StartMS,long EndMS,int Revision,string Text,bool Final,long SequenceStart,long SequenceEnd,string CorrectedText);
public sealed record Notes(string Summary,NoteItem[]Points,NoteItem[]Actions,int TranscriptRevision,string PromptVersion);
public sealed record NoteItem(string Text,string[]SourceIDs);
public sealed record AutomaticDecision(string Decision,string Question,string Answer,Guid[]SourceIDs);
