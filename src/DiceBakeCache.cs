using UnityEngine;
using Syretec;

// Memoizes one baked RenderTexture per key for a dice baking pass: a lazily created HideAndDontSave
// Material, the shared TryGet/Keep cache, and release/destroy bookkeeping.
internal sealed class DiceBakeCache<TKey>
{
	private readonly System.Collections.Generic.Dictionary<TKey, RenderTexture> baked =
		new System.Collections.Generic.Dictionary<TKey, RenderTexture>();
	private readonly string shaderName;
	private readonly string materialName;
	private readonly string shaderMissingWarning;
	private Material material;
	private bool shaderMissingLogged;

	public DiceBakeCache(string shaderName, string materialName, string shaderMissingWarning)
	{
		this.shaderName = shaderName;
		this.materialName = materialName;
		this.shaderMissingWarning = shaderMissingWarning;
	}

	// Lazily creates the bake material the first time it is needed.
	public Material Material
	{
		get
		{
			if (material != null) return material;
			Shader shader = Shader.Find(shaderName);
			if (shader == null)
			{
				// With no shader this returns null on every call and retries Shader.Find, but
				// warns only once.
				if (!shaderMissingLogged)
				{
					shaderMissingLogged = true;
					Debug.LogWarning(shaderMissingWarning);
				}
				return null;
			}
			material = new Material(shader)
			{
				name = materialName,
				hideFlags = HideFlags.HideAndDontSave
			};
			return material;
		}
	}

	public bool TryGet(TKey key, out RenderTexture texture)
	{
		// Unity's null check makes an entry whose texture was destroyed count as a miss.
		return baked.TryGetValue(key, out texture) && texture != null;
	}

	// Caches a newly baked texture under key (replacing any extant one).
	public void Keep(TKey key, RenderTexture texture)
	{
		// A texture that gets replaced is not released here; Discard it first if it is no longer
		// used.
		baked[key] = texture;
	}

	// Releases + destroys every cached texture and clears the map.
	public void Clear()
	{
		foreach (RenderTexture texture in baked.Values)
			Discard(texture);
		// Every texture is discarded before the map is emptied, so none is left allocated without
		// an entry.
		baked.Clear();
	}

	// Releases one baked texture and destroys its Unity object (no-op on null).
	public void Discard(RenderTexture texture)
	{
		if (texture == null) return;
		texture.Release();
		SyretecObjectUtil.DestroySafely(texture);
	}

	// Allocates a texture of the given size, blits source (with the dice bake material, pass) into it, and mipmaps it.
	public RenderTexture BlitToNew(Texture source, int pass, int width, int height, string name)
	{
		RenderTextureDescriptor descriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, 0)
		{
			sRGB = true,
			useMipMap = true,
			autoGenerateMips = false,
			msaaSamples = 1
		};
		RenderTexture baked = new RenderTexture(descriptor)
		{
			name = name,
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Trilinear,
			hideFlags = HideFlags.HideAndDontSave
		};
		baked.Create();
		// Uses the field, not the Material property, so the material exists only if Material was
		// read beforehand.
		Graphics.Blit(source, baked, material, pass);
		// Mips stay empty until this call because autoGenerateMips is off, and the blit fills only
		// the top level.
		baked.GenerateMips();
		return baked;
	}
}
