/*
 * Shows an icon next to a count that never goes below zero; IncrementValue changes the count and
 * can also pulse the number's scale and play a rising or falling sound.
 */
using DG.Tweening;
using Syretec;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StatRow : MonoBehaviour
{
	[SerializeField] private Image icon;
	[SerializeField] private TMP_Text valueText;
	[SerializeField] private int currentValue;

	private Tween valuePulseTween;
	private Vector3 initialValueTextScale;

	public int CurrentValue => currentValue;

	void Awake()
	{
		if (valueText != null)
		{
			// The starting scale is stored so each new pulse can restart from it rather than from
			// a half-finished punch.
			initialValueTextScale = valueText.rectTransform.localScale;
		}
	}

	void OnDisable()
	{
		valuePulseTween?.Kill();
	}

	public void Initialize(Sprite iconSprite, int initialValue = 0)
	{
		SetIcon(iconSprite);
		SetValue(initialValue);
	}

	public void SetIcon(Sprite iconSprite)
	{
		if (icon != null && iconSprite != null)
		{
			icon.sprite = iconSprite;
		}
	}

	public void SetValue(int value)
	{
		// Negative results clamp to zero, e.g. 2 plus a delta of -5 shows 0.
		currentValue = Mathf.Max(0, value);
		if (valueText != null)
		{
			valueText.text = currentValue.ToString();
		}
	}

	public void IncrementValue(int delta, bool playAnimationAndSFX = true)
	{
		SetValue(currentValue + delta);

		// A negative delta at zero still animates, though the shown value stays 0.
		if (playAnimationAndSFX && delta != 0 && valueText != null)
		{
			valuePulseTween?.Kill();
			// Killing the old tween leaves the text mid-punch, so the scale is reset first.
			valueText.rectTransform.localScale = initialValueTextScale;

			valuePulseTween = valueText.rectTransform
				.DOPunchScale(new Vector3(0.35f, 0.35f, 0f), 0.15f, 8, 1f);

			if (delta > 0)
			{
				// The third argument rises with the new count, e.g. 3 gives 1.1.
				SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmations_Increase_1.ToSoundEffectKey(), 1f, 0.8f + 0.1f * currentValue);
			}
			else
			{
				SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmations_Decrease_1.ToSoundEffectKey(), 1f, 0.8f + 0.1f * currentValue);
			}
		}
	}
}
