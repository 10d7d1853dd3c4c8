/*
 * Holds small services: LootModule attaches a loot controller component to the plugin object and
 * tears it down; ProcessorDebitException marks a failure raised before any station request went
 * out; MachineBatch limits how much is sent to a machine and tracks one send at a time by watching
 * the machine's level rise.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using HarmonyLib;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
    internal static class LootModule {
        private static CleanLoot.LootController controller;
        internal static void Start(Plugin host, BepInEx.Configuration.ConfigFile config, BepInEx.Logging.ManualLogSource log)
        {
            controller=host.gameObject.AddComponent<CleanLoot.LootController>();
            controller.Initialize(config,log);
        }
        /// <summary>
        /// Does nothing if the module was never started; the controller is shut down before its
        /// component is destroyed.
        /// </summary>
        internal static void Stop(){if(!controller)return;controller.Shutdown();UnityEngine.Object.Destroy(controller);controller=null;}
    }
    internal sealed class ProcessorDebitException : InvalidOperationException
    {
        internal ProcessorDebitException(Exception inner):base("Processor material debit failed; no station request was sent",inner){}
        /// <summary>
        /// Walks the InnerException chain, so the marker is still found when the exception is
        /// wrapped.
        /// </summary>
        internal static bool WasNotDispatched(Exception error)
        {
            for(Exception item=error;item!=null;item=item.InnerException)if(item is ProcessorDebitException)return true;
            return false;
        }
    }

    internal sealed class MachineBatch
    {
        internal int Remaining,Sent;
        internal bool Waiting;
        internal float Before,SentAt;
        /// <summary>
        /// Example: maximum 10, level 3.2, pending 2, requested 8, available 5 gives ceil 4, free
        /// 10-4-2=4, and a result of min(8,4,5)=4. A full, NaN or infinite level returns 0.
        /// </summary>
        internal static int Limit(int requested,int maximum,float level,int pending,int available)
        {
            if(maximum<=0||available<=0||level>=maximum||float.IsNaN(level)||float.IsInfinity(level))return 0;
            int free=Math.Max(0,maximum-(int)Math.Ceiling(Math.Max(0,level))-Math.Max(0,pending));
            return Math.Max(0,Math.Min(Math.Min(requested,free),available));
        }
        /// <summary>
        /// Returns 1 when ready to send (nothing outstanding, or the level rose by more than
        /// 0.001), 0 while still waiting, and -1 after 3 s or if the clock ran backwards; a timeout
        /// also clears Remaining.
        /// </summary>
        internal int Observe(float current,float now)
        {
            if(!Waiting)return 1;
            if(current>Before+0.001f){Waiting=false;return 1;}
            if(now<SentAt||now-SentAt>=3f){Waiting=false;Remaining=0;return -1;}
            return 0;
        }
        internal void Dispatched(float before,float now){Before=before;SentAt=now;Waiting=true;Remaining--;Sent++;}
    }
}
