/*
 * While the base die reports Resting, pulses the emission colour of one material (index 1) on the
 * seventh child's renderer. Otherwise it restores the emission of materials 1 to 6 to
 * originalColor, once, guarded by the diceReset flag. Start must run before Update so the material
 * array is filled.
 */
using UnityEngine;

public class DeterministicDiceSkull : DeterministicDice
{
	[Range(0,100)]public float minIntensity = 0.01f;
	[Range(0, 100)] public float maxIntensity = 0.01f;
	[Range(0, 100)] public float pulsateSpeed = 0.01f;
	[Range(0, 100)] public float pulsateMaxDistance = 0.01f;
	public bool diceReset = false;

	public Color skullDiceColor;
	private Material topDiceMaterial;
	public Color originalColor;

	private Material[] skulldicematerials;
	protected override void Start()
	{
		base.Start();
		// Accessing Renderer.materials gives this renderer its own material instances, so the
		// edits below affect only this die.
		skulldicematerials = gameObject.transform.GetChild(6).GetComponent<Renderer>().materials;

		// Assumes the renderer has at least seven materials. Enabling _EMISSION lets later
		// _EmissionColor changes show.
		for (int i = 0; i < 7; i++)
		{
			skulldicematerials[i].EnableKeyword("_EMISSION");
		}

		topDiceMaterial = skulldicematerials[1];
	}
	protected override void Update()
	{
		base.Update();
		if (CurrentActivityStatus == ActivityStatus.Resting)
		{
			// PingPong runs between 0 and pulsateMaxDistance, and Lerp clamps that to 0..1. With
			// the default 0.01, t stays near 0, so emission hovers at minIntensity.
			float emission = Mathf.Lerp(minIntensity, maxIntensity,
				Mathf.PingPong(Time.time * pulsateSpeed, pulsateMaxDistance));

			Color finalColor = skullDiceColor * Mathf.LinearToGammaSpace(emission);

			if (topDiceMaterial != null)
			{
				topDiceMaterial.SetColor("_EmissionColor", finalColor);
			}
		}
		else
		{
			// Reset the emission only if it hasn't been reset yet
			if (!diceReset && skulldicematerials != null)
			{
				for (int i = 1; i < 7; i++)
				{
					skulldicematerials[i].SetColor("_EmissionColor", originalColor);
				}

				diceReset = true;
			}
		}
	}
}
