/*
 * Opens a portal at the using player's cell when the item carries an OpenPortal effect, after
 * checking in turn the effect, the busy flag, the current section and the player's cell. The
 * destination is the effect's target section or, when none is set, a per-item detached section
 * that is built on first use and reused afterwards. Portal object and section ids come only from
 * the item id, so every use of one item passes the same ids. A line is then announced through the
 * dialogue manager, and the boolean result tells the caller whether anything happened.
 */
using System;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Runs a custom item's OpenPortal effect: opens a portal at the user's cell and announces it.
///
/// Destinations, from the effect's own data:
///  - destination section set → a portal into that existing section, at the authored
///    arrival cell when one is set;
///  - no destination → a one-room detached space built for the item (once), announced by
///    its portalRoomName when set, otherwise unnamed.
/// Refused while the world is busy.
/// </summary>
public class GridPortalItemCoordinator
{
  /// <summary>
  /// SectionIdFor("lamp") gives "item_portal_lamp"; TryUse looks that id up in the layout to decide
  /// whether the detached room must still be built.
  /// </summary>
  public const string SectionIdPrefix = "item_portal_";

  private readonly Func<DlcGameManager> dlcGameManager;
  private readonly GridDialogueManager dialogueManager;
  private readonly OpenPortalAtCellDelegate openPortalAtCell;
  private readonly Func<string, (int gridX, int gridY)?> playerCellOf;
  private readonly Func<bool> isBlocked;

  public GridPortalItemCoordinator(
    Func<DlcGameManager> dlcGameManager,
    GridDialogueManager dialogueManager,
    OpenPortalAtCellDelegate openPortalAtCell,
    Func<string, (int gridX, int gridY)?> playerCellOf,
    Func<bool> isBlocked)
  {
    this.dlcGameManager = dlcGameManager;
    this.dialogueManager = dialogueManager;
    this.openPortalAtCell = openPortalAtCell;
    this.playerCellOf = playerCellOf;
    this.isBlocked = isBlocked;
  }

  /// <summary>
  /// For example, item "lamp" always yields "portal_effect_lamp", which is the id handed to
  /// openPortalAtCell on each use.
  /// </summary>
  public static string PortalObjectIdFor(string itemId)
  {
    return $"portal_effect_{itemId}";
  }

  public static string SectionIdFor(string itemId)
  {
    return $"{SectionIdPrefix}{itemId}";
  }

  public bool TryUse(string playerId, string itemId)
  {
    // ItemCatalog.Get may return null, and FindPortalEffect accepts a null item, so an unknown id
    // fails here with a warning.
    EventEffect effect = FindPortalEffect(ItemCatalog.Get(itemId));
    if (effect == null)
    {
      Debug.LogWarning($"[GridPortalItemCoordinator] '{itemId}' has no OpenPortal effect");
      return false;
    }

    // A null isBlocked means nothing can block. Because this runs after the effect check, an item
    // without the effect gets the warning rather than the busy refusal.
    if (isBlocked != null && isBlocked())
    {
      Debug.Log($"[GridPortalItemCoordinator] Portal item '{itemId}' refused: world is busy (combat/transition/hold)");
      return false;
    }

    DlcGameManager manager = dlcGameManager?.Invoke();
    string sourceSectionId = manager?.CurrentSectionId;
    // The current section becomes the detached room's source section, so without it nothing is
    // built or opened.
    if (string.IsNullOrEmpty(sourceSectionId))
    {
      Debug.LogWarning($"[GridPortalItemCoordinator] No current section; cannot open the '{itemId}' portal");
      return false;
    }

    (int gridX, int gridY)? cell = playerCellOf?.Invoke(playerId);
    if (cell == null)
    {
      Debug.LogWarning($"[GridPortalItemCoordinator] No grid cell for '{playerId}'; cannot open the '{itemId}' portal");
      return false;
    }

    // The authored arrival cell is used only when its array has at least two entries; a shorter
    // array leaves the arrival null.
    string targetSectionId = effect.targetSectionId;
    (int gridX, int gridY)? arrivalCell = effect.portalArrivalCell != null && effect.portalArrivalCell.Length >= 2
      ? (effect.portalArrivalCell[0], effect.portalArrivalCell[1])
      : null;
    string detachedRoomName = null;
    if (string.IsNullOrEmpty(targetSectionId))
    {
      // No authored destination: a one-room detached space for the item.
      CustomItemDefinition definition = null;
      // When the item is not registered, definition stays null: the room is unnamed and
      // ToDetachedNpcs returns an empty list.
      CustomItemRegistry.All.TryGetValue(itemId, out definition);
      // Whitespace-only names count as missing, while "  Vault " becomes "Vault".
      detachedRoomName = string.IsNullOrWhiteSpace(definition?.portalRoomName) ? null : definition.portalRoomName.Trim();

      string detachedSectionId = SectionIdFor(itemId);
      // In both branches below, the arrival cell comes from the builder, replacing any authored
      // arrival cell from the effect.
      if (manager.DungeonLayout?.GetSection(detachedSectionId) == null)
      {
        (int gridX, int gridY)? builtArrival = DetachedRoomBuilder.BuildAndRegister(
          manager, dialogueManager, detachedSectionId, sourceSectionId,
          ToDetachedNpcs(definition));
        // A failed build returns before any portal is opened or any line is announced.
        if (builtArrival == null)
        {
          Debug.LogWarning($"[GridPortalItemCoordinator] Could not build the '{itemId}' destination room");
          return false;
        }

        arrivalCell = builtArrival;
      }
      else
      {
        // Already built — arrive at its fixed arrival cell.
        arrivalCell = DetachedRoomBuilder.ArrivalCell;
      }

      targetSectionId = detachedSectionId;
    }

    openPortalAtCell?.Invoke(cell.Value, targetSectionId, arrivalCell, PortalObjectIdFor(itemId));
    // For an authored target section detachedRoomName stays null, so the unnamed line is shown.
    Announce(detachedRoomName);

    Debug.Log($"[GridPortalItemCoordinator] '{playerId}' used '{itemId}': portal -> '{targetSectionId}' at ({cell.Value.gridX},{cell.Value.gridY})");
    return true;
  }

  private static EventEffect FindPortalEffect(Item item)
  {
    if (item?.effects == null)
    {
      return null;
    }

    // Only the first OpenPortal effect in the list is used; any later ones are ignored.
    foreach (EventEffect effect in item.effects)
    {
      if (effect != null && effect.effect == EventEffectKind.OpenPortal)
      {
        return effect;
      }
    }

    return null;
  }

  private static System.Collections.Generic.List<DetachedRoomBuilder.DetachedNpc> ToDetachedNpcs(
    CustomItemDefinition definition)
  {
    System.Collections.Generic.List<DetachedRoomBuilder.DetachedNpc> list =
      new System.Collections.Generic.List<DetachedRoomBuilder.DetachedNpc>();
    if (definition?.portalNpcs == null)
    {
      // An empty list rather than null, so the builder always receives a list.
      return list;
    }

    foreach (CustomItemPortalNpc npc in definition.portalNpcs)
    {
      if (npc != null)
      {
        list.Add(new DetachedRoomBuilder.DetachedNpc { CharacterId = npc.characterId, Line = npc.line });
      }
    }

    return list;
  }

  private void Announce(string roomName)
  {
    string text = roomName == null
      ? Localization.T("lions-labyrinth.customItem.portalOpensUnnamed")
      : Localization.T("lions-labyrinth.customItem.portalOpens",
        ("room", roomName));
    dialogueManager?.ShowSystemLine(text);
  }

  /// <summary>Stamps the persistent portal marker at a cell.</summary>
  public delegate void OpenPortalAtCellDelegate((int gridX, int gridY) cell, string targetSectionId, (int gridX, int gridY)? arrivalCell, string portalId);
}
