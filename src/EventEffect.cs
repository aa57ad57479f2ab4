using System;
using Syretec;
using UnityEngine;

[Serializable]
public class EventEffect
{
    public EventEffectKind effect;
    public int amount;
    public StatusAilmentType statusType;
    /// <summary>
    /// Defaults are the values used when a serialized entry leaves these fields out.
    /// </summary>
    public int statusDuration = 1;
    public CharacterStat stat;
    public string skill;
    public string itemId;
    public string characterId;
    public string dialogueId;
    public string text;

    /// <summary>Destination section id.</summary>
    public string targetSectionId;

    /// <summary>Cell {x,y} where a traveller arrives. Null means no particular cell.</summary>
    public int[] portalArrivalCell;

    /// <summary>
    /// Defaults to firing a single time.
    /// </summary>
    public bool once = true;

    /// <summary>Who the effect applies to.</summary>
    public EventEffectTarget target;
}
