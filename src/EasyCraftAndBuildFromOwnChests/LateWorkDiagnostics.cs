/*
 * Measures a named step from a Stopwatch timestamp and logs it, with cache and frame details, when
 * it took 8 ms or more. At most one such log is written every 3 s. The fresh timestamp it returns
 * lets callers time consecutive parts in a chain.
 */
using System.Diagnostics;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
 internal static class LateWorkDiagnostics
 {
  private static float next;

  internal static long Part(string name, long began)
  {
   double ms=(Stopwatch.GetTimestamp()-began)*1000.0/Stopwatch.Frequency;
   if(ms>=8&&Time.unscaledTime>=next)
   {
    next=Time.unscaledTime+3f;
    Plugin.PreparationLog("[perf.slow] part="+name+" elapsed_ms="+ms.ToString("F2")+" machine_open="+OrePicker.Visible+" cached_chests="+Plugin.Cache.Chests.Count+" refresh_ms="+Plugin.Cache.RefreshSpentMs.ToString("F2")+" frame="+Time.frameCount);
   }
   return Stopwatch.GetTimestamp();
  }
 }
}
