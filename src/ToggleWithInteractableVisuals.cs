using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Extends the default Toggle UI component to visually indicate whether it is interactable.
/// Adds separate visual color properties for interactable and non-interactable states,
/// and applies them to a list of additional images.
/// </summary>
public class ToggleWithInteractableVisuals : Toggle
{
	/// <summary>
	/// Only the additional images are tinted; the toggle's own graphic uses the regular transition.
	/// </summary>
	[Header("Interactable Events")]
	/// <summary>
	/// Color to apply when the toggle is interactable.
	/// </summary>
	public Color interactableColor = Color.white;

	/// <summary>
	/// Color to apply when the toggle is not interactable.
	/// </summary>
	public Color nonInteractableColor = Color.grey;
	
	/// <summary>
	/// List of images to apply the interactable or non-interactable color to.
	/// This allows visual feedback beyond just this toggle's own graphic.
	/// </summary>
	public List<Image> applyToImages = new List<Image>();

	// Track the previous state to detect transitions
	private SelectionState previousState;

	/// <summary>
	/// Overrides the default state transition logic to apply the matching color
	/// to the additional images when the state changes.
	/// </summary>
	/// <param name="state">The new selection state</param>
	/// <param name="instant">Whether to transition instantly</param>
	protected override void DoStateTransition(SelectionState state, bool instant)
	{
		// Run the normal Toggle transition first
		base.DoStateTransition(state, instant);

		// Colors change only when the selection state changes, so toggling interactable without a
		// state change does not retint.
		if (state != previousState)
        {
			// If the toggle is interactable, apply the interactable color
			if (interactable)
			{
				ApplyColorToImages(interactableColor);
			}
			// If not interactable, apply the non-interactable color
			else
			{
				ApplyColorToImages(nonInteractableColor);
			}

			// previousState starts at the enum default, so a first transition into that state does
			// not tint the images.
			previousState = state;
		}
    }

	/// <summary>
	/// Helper method to apply a color to all images in the list.
	/// </summary>
	/// <param name="color">The color to apply</param>
	private void ApplyColorToImages(Color color)
	{
		// Apply the color to all additional images
		foreach (Image img in applyToImages)
		{
			// Null entries in the list will throw here.
			img.color = color;
		}
	}

}
