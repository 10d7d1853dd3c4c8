/*
 * While the crosshair is on a container, swaps the HUD hover name's shared font material for a
 * clone with a black outline and a shadow underlay, and puts the original back otherwise. Static
 * fields track the one text being changed, its original material and the clone. The clone is
 * rebuilt whenever the text or its material changes. After the first exception the feature stays
 * off and warns once.
 */
using EasyCraftAndBuildFromOwnChests;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CleanLoot;

internal static class ChestHoverContrast{
 static readonly int OutlineColor=Shader.PropertyToID("_OutlineColor"),OutlineWidth=Shader.PropertyToID("_OutlineWidth");
 static readonly int UnderlayColor=Shader.PropertyToID("_UnderlayColor"),UnderlayX=Shader.PropertyToID("_UnderlayOffsetX");
 static readonly int UnderlayY=Shader.PropertyToID("_UnderlayOffsetY"),UnderlayDilate=Shader.PropertyToID("_UnderlayDilate");
 static readonly int UnderlaySoftness=Shader.PropertyToID("_UnderlaySoftness");
 static TMP_Text target;static Material original,contrast;static bool warned;
 internal static void Update(TMP_Text text,bool chest){
  if(!text){Dispose();return;}
  // If another component assigned a third material, the clone is stale, so it is discarded and
  // rebuilt from the new material.
  if(target!=text||(original&&text.fontSharedMaterial!=original&&text.fontSharedMaterial!=contrast))Dispose();
  if(!chest){Restore();return;}
  if(!contrast){
   target=text;original=text.fontSharedMaterial;if(!original)return;
   contrast=new Material(original){name=original.name+" (chest hover contrast)"};
   // Keeps any thicker outline the material already had and raises only widths below 0.18.
   if(contrast.HasProperty(OutlineWidth))contrast.SetFloat(OutlineWidth,Mathf.Max(.18f,contrast.GetFloat(OutlineWidth)));
   if(contrast.HasProperty(OutlineColor))contrast.SetColor(OutlineColor,Color.black);
   if(contrast.HasProperty(UnderlayColor)){
    // The shader draws the underlay only with UNDERLAY_ON; disabling UNDERLAY_INNER keeps it an
    // outer shadow.
    contrast.DisableKeyword("UNDERLAY_INNER");contrast.EnableKeyword("UNDERLAY_ON");
    contrast.SetColor(UnderlayColor,new(0,0,0,.85f));Set(UnderlayX,.35f);Set(UnderlayY,-.55f);Set(UnderlayDilate,.12f);Set(UnderlaySoftness,.12f);
   }
  }
  // The outline and underlay widen the drawn glyphs, so padding is recomputed to avoid clipping
  // them.
  if(text.fontSharedMaterial!=contrast){text.fontSharedMaterial=contrast;text.UpdateMeshPadding();}
 }
 static void Set(int property,float value){if(contrast.HasProperty(property))contrast.SetFloat(property,value);}
 static void Restore(){if(target&&original&&target.fontSharedMaterial==contrast){target.fontSharedMaterial=original;target.UpdateMeshPadding();}}
 /// <summary>
 /// Materials created at runtime are not freed by Unity on their own, hence the explicit Destroy.
 /// </summary>
 internal static void Dispose(){Restore();if(contrast)Object.Destroy(contrast);target=null;original=null;contrast=null;}
 internal static void UpdateSafe(TMP_Text text,Player player){
  if(warned)return;
  try{
   var o=Plugin.Running&&player?player.GetHoverObject():null;
   // Counts only when the nearest Hoverable above the hovered object is a Container.
   bool chest=o&&o.GetComponentInParent<Hoverable>() is Container;
   Update(text,chest);
  }catch(System.Exception e){Dispose();if(!warned){warned=true;Plugin.Warn("Chest hover contrast unavailable",e);}}
 }
 internal static void Release(TMP_Text text){if(target==text)Dispose();}
}
[HarmonyPatch(typeof(Hud),"UpdateCrosshair")]static class ChestHoverContrastPatch{
 /// <summary>
 /// Runs last so it sees the hover name after other postfixes have set it; __0 is the patched
 /// method's first argument.
 /// </summary>
 [HarmonyPriority(Priority.Last)]static void Postfix(Player __0,TMP_Text ___m_hoverName)=>ChestHoverContrast.UpdateSafe(___m_hoverName,__0);
}
[HarmonyPatch(typeof(Hud),"OnDestroy")]static class ChestHoverContrastCleanupPatch{
 /// <summary>
 /// Restores and frees the clone before the HUD text it was applied to goes away.
 /// </summary>
 static void Prefix(TMP_Text ___m_hoverName)=>ChestHoverContrast.Release(___m_hoverName);
}
