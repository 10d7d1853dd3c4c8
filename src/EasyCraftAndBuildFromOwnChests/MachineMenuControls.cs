/*
 * Button and ScrollRect subclasses with empty click, submit and wheel-scroll handlers; the button
 * also carries a Binding string.
 */
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace EasyCraftAndBuildFromOwnChests;

public sealed class MachineMenuButton : Button
{
  internal string Binding;
  public override void OnPointerClick(PointerEventData e) {}
  public override void OnSubmit(BaseEventData e) {}
}

public sealed class MachineScrollRect : ScrollRect
{
  public override void OnScroll(PointerEventData e) {}
}
