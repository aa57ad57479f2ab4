/*
 * Serializable pairing of a skeleton data asset with a display name and the skin names chosen from
 * that asset.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

	
[System.Serializable]
public class SpineNamedSkinConfiguration 
{   
    public SkeletonDataAsset skeletonDataAsset;
    public string skinConfigurationDisplayName = "<Display Name>";

    [SpineSkin("", "skeletonDataAsset")]
    public List<string> skinEntries = new List<string>(1);
    

}
