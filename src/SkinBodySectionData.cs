/*
 * Serializable data for one body section: its displayed option names and a default option, with
 * lookups that turn an option name into its position in the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

	
[System.Serializable]
public class SkinBodySectionData 
{
    public string displayedSkinSectionName;

    public List<string> displayedSelectableOptions = new List<string>();
    public string defaultSelectedOption;


    public int GetSelectableOptionIndexByName(string selectableOptionName)
    {
        // Linear scan with exact, case-sensitive string equality, so the first match wins if a
        // name appears twice. An unmatched name logs an error and returns 0 rather than an invalid
        // index, even when the list is empty.
        for (int i = 0; i < displayedSelectableOptions.Count; i++) {
            if (displayedSelectableOptions[i] == selectableOptionName) {
                return i;
            }
        }
        Debug.LogError("GetSelectableOptionIndexByName() couldn't find the selectableOption: " + selectableOptionName + " for body section: " + displayedSkinSectionName);
        return 0;
    }
    
    /// <summary>
    /// Same scan for defaultSelectedOption, with the same logged error and 0 result when it is
    /// missing.
    /// </summary>
    public int GetIndexOfDefaultSelectableOption()
    {
        for (int i = 0; i < displayedSelectableOptions.Count; i++) {
            if (displayedSelectableOptions[i] == defaultSelectedOption) {
                return i;
            }
        }
        Debug.LogError("GetIndexOfDefaultSelectableOption() couldn't find the default selectableOption: " + defaultSelectedOption + " for body section: " + displayedSkinSectionName);
        return 0;
    }
    
    


}
