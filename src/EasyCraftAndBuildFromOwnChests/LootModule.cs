/*
 * Start attaches a LootController to the plugin's GameObject and initializes it with the config
 * and log. Stop shuts it down, destroys it and clears the field, and it does nothing when no
 * controller exists.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using CleanLoot;

namespace EasyCraftAndBuildFromOwnChests
{
 internal static class LootModule
 {
  private static LootController controller;

  internal static void Start(Plugin host,ConfigFile config,ManualLogSource log)
  {
   controller=host.gameObject.AddComponent<LootController>();
   controller.Initialize(config,log);
  }

  internal static void Stop()
  {
   if(!controller)return;
   controller.Shutdown();
   UnityEngine.Object.Destroy(controller);
   controller=null;
  }
 }
}
