/*
 * Extension methods for color and alpha changes on sprites, UI graphics, TextMeshPro text and
 * Spine skeletons, plus a Unity-aware null check and a DOTween fade for Spine skeletons. Each
 * setter reads the current color, changes only some channels and writes the whole color back,
 * because Color is a struct and reading the property yields a copy. Each setter skips a null
 * target silently.
 */
using System.Linq;
using System.Linq.Expressions;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = System.Diagnostics.Debug;


    public static class Extensions
{
	public static bool IsNullOrDestroyed(this object obj)
	{
		// A plain object comparison misses destroyed Unity objects; casting to UnityEngine.Object
		// invokes Unity's overloaded equality, which treats destroyed objects as null.
		return obj == null || (obj is UnityEngine.Object && (obj as UnityEngine.Object) == null);
	}
	
	/// <summary>
	/// Handles new colors from shaders
	/// </summary>
	public static void SetColorKeepAlphaExtension(this SpriteRenderer spriteRenderer, Color color)
	{
		if (spriteRenderer != null)
		{
			Color newColor = color;
			// Only RGB comes from the argument and alpha stays as it was; for example, a current
			// alpha of 0.5 with red passed in gives red at 0.5.
			newColor.a = spriteRenderer.color.a;
			spriteRenderer.color = newColor;
		}
	}

	/// <summary>
	/// Handles new colors from shaders
	/// </summary>
	public static void SetColorKeepAlphaExtension(this Spine.Skeleton skeleton, Color color)
	{
		if (skeleton != null)
		{
			Color newColor = color;
			newColor.a = skeleton.GetColor().a;
			skeleton.SetColor(newColor);
		}
	}
	
	/// <summary>
	/// This adjusts the RBG. No shaders
	/// </summary>
	public static void SetColorKeepAlphaExtension(this Graphic graphic, Color colorIgnoreAlpha)
	{
		if (graphic != null)
		{
			var color = graphic.color;
			color.r = colorIgnoreAlpha.r;
			color.g = colorIgnoreAlpha.g;
			color.b = colorIgnoreAlpha.b;
			graphic.color = color;
		}
	}

	/// <summary>
	/// This adjusts the RBG. No shaders
	/// </summary>
	public static void SetColorKeepAlphaExtension(this TextMeshProUGUI textMeshProUGUI, Color colorIgnoreAlpha)
	{
		if (textMeshProUGUI != null)
		{
			var color = textMeshProUGUI.color;
			color.r = colorIgnoreAlpha.r;
			color.g = colorIgnoreAlpha.g;
			color.b = colorIgnoreAlpha.b;
			textMeshProUGUI.color = color;
		}
	}

	public static void SetAlphaExtension(this Graphic graphic, float alpha)
	{
		if (graphic != null)
		{
			var color = graphic.color;
			color.a = alpha;
			graphic.color = color;
		}
	}

	public static void SetAlphaExtension(this TextMeshProUGUI textMeshProUGUI, float alpha)
	{
		if (textMeshProUGUI != null)
		{
			var color = textMeshProUGUI.color;
			color.a = alpha;
			textMeshProUGUI.color = color;
		}
	}

	public static void SetAlphaExtension(this SpriteRenderer spriteRenderer, float alpha)
	{
		if (spriteRenderer != null)
		{
			var color = spriteRenderer.color;
			color.a = alpha;
			spriteRenderer.color = color;
		}
	}

	public static void SetAlphaExtension(this Spine.Skeleton skeleton, float alpha)
	{
		if (skeleton != null)
		{
			var color = skeleton.GetColor();
			color.a = alpha;
			skeleton.SetColor(color);
		}
	}
	
	public static TweenerCore<Color, Color, ColorOptions> DOFade(this Spine.Skeleton target, float endValue, float duration)
	{
		// ToAlpha tweens only the alpha channel from the skeleton's current color to endValue,
		// reading and writing the whole color each step.
		TweenerCore<Color, Color, ColorOptions> t = DOTween.ToAlpha(
			() => target.GetColor(),
			x => target.SetColor(x),
			endValue,
			duration
		);
		// Links the tween to the skeleton, so DOTween calls that work by target, such as killing
		// tweens by target, reach it.
		t.SetTarget(target);
		return t;
	}
}
