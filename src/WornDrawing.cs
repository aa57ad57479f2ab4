using Syretec;
using UnityEngine;

/// <summary>
/// Owns a sprite built over a drawing texture. The texture is not owned here;
/// this object only shows it and releases the sprite wrapper it created.
/// </summary>
public sealed class WornDrawing
{
	public Sprite Sprite { get; private set; }

	/// <summary>
	/// Wears a fresh sprite over the given drawing texture, releasing whatever was
	/// worn before. The texture must stay alive for as long as it is worn; the
	/// sprite's wrapper is released on the next Wear/Release.
	/// </summary>
	public void Wear(Texture2D texture)
	{
		// Wearing the same texture again keeps the current sprite, so no wrapper is destroyed and
		// created again.
		if (texture == null
			|| (Sprite != null && Sprite.texture == texture))
		{
			return;
		}

		Release();
		Sprite = Sprite.Create(
			texture,
			new Rect(0f, 0f, texture.width, texture.height),
			new Vector2(0.5f, 0.5f),
			Mathf.Max(texture.width, 1));
	}

	public void Release()
	{
		if (Sprite != null)
		{
			// Destroys only the Sprite wrapper; the texture stays with its owner.
			SyretecObjectUtil.DestroySafely(Sprite);
		}

		Sprite = null;
	}
}
