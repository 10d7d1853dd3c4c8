/*
 * Helpers for filling processing stations in batches. They give the amount choices that fit a
 * station's capacity, and an exception marking a debit that failed before any station request was
 * sent. They also keep per-batch state that caps each send and waits for the station level to rise
 * before the next one.
 */
using System;
using System.Collections.Generic;

namespace EasyCraftAndBuildFromOwnChests
{
 internal static class MachineAmounts
 {
  internal static int[] ForCapacity(int maximum)
  {
   var result=new List<int>();
   // Example: a capacity of 12 gives {1,5,10,int.MaxValue}, and int.MaxValue is always the last
   // choice.
   foreach(var amount in new[]{1,5,10,25})if(amount<=maximum)result.Add(amount);
   result.Add(int.MaxValue);
   return result.ToArray();
  }
 }

 internal sealed class ProcessorDebitException:InvalidOperationException
 {
  internal ProcessorDebitException(Exception inner):base("Processor material debit failed; no station request was sent",inner){}
  internal static bool WasNotDispatched(Exception error)
  {
   // Walks the InnerException chain, so a wrapped debit failure is still recognised.
   for(Exception cursor=error;cursor!=null;cursor=cursor.InnerException)if(cursor is ProcessorDebitException)return true;
   return false;
  }
 }

 internal sealed class MachineBatch
 {
  internal int Remaining,Sent;internal bool Waiting;internal float Before,SentAt;
  internal static int Limit(int requested,int maximum,float level,int pending,int available)
  {
   if(maximum<=0||available<=0||level>=maximum||float.IsNaN(level)||float.IsInfinity(level))return 0;
   // Free space is capacity minus the rounded-up level minus pending items. Example: maximum 40,
   // level 12.3 and pending 5 give 40-13-5=22, which is then capped by requested and available.
   int free=Math.Max(0,maximum-(int)Math.Ceiling(Math.Max(0,level))-Math.Max(0,pending));
   return Math.Max(0,Math.Min(Math.Min(requested,free),available));
  }
  internal int Observe(float current,float now)
  {
   // Returns 1 when the next send may go ahead: nothing is awaited, or the level rose above
   // Before. Returns 0 while waiting under 3 s. Returns -1 after 3 s without a rise, or if the
   // clock went backwards, and this also cancels the rest of the batch.
   if(!Waiting)return 1;
   if(current>Before+0.001f){Waiting=false;return 1;}
   if(!(now<SentAt||now-SentAt>=3f))return 0;
   Waiting=false;Remaining=0;return -1;
  }
  internal void Dispatched(float before,float now)
  {
   Before=before;SentAt=now;Waiting=true;Remaining--;Sent++;
  }
 }
}
