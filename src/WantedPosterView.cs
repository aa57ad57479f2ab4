using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Shows a wanted-poster image on the paper mesh. The image is loaded by its addressable
/// address and fitted through material property overrides.
/// </summary>
public sealed class WantedPosterView : MonoBehaviour
{
    [SerializeField] private MeshRenderer paper;
    // Normalized V on the source image where the poster page meets its torn foreground.
    [SerializeField]
    private float paperBottom;
    // Source-image aspect of the display region.
    [SerializeField] private float pageAspect = 1f;
    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
    private static readonly int BaseMapTransform = Shader.PropertyToID("_BaseMap_ST");
    private MaterialPropertyBlock properties;
    public Task Ready { get; private set; } = Task.CompletedTask;
    private PosterImageBinding<Texture2D> binding;
    private string address;
    private float imageAspect;
    private WantedPosterPrintRegions regions;

    public Task InitializeAsync(WantedPosterDefinition image)
    {
        address = image?.address;
        imageAspect = image?.aspect ?? 1f;
        regions = image?.regions;
        EnsureBinding();
        // An inactive view defers loading to OnEnable, which reloads from the stored address.
        Ready = isActiveAndEnabled ? binding.ShowAsync(address) : Task.CompletedTask;
        return Ready;
    }

    private void EnsureBinding()
    {
        if (binding != null) return;
        binding = new PosterImageBinding<Texture2D>(new Syretec.AddressablesLoader<Texture2D>().StartLoad, image =>
            {
                Display(image, imageAspect, regions);
            }, exception =>
            {
                Debug.LogWarning($"[WantedPosterView] Could not load '{address}': {exception.Message}", this);
            });
    }

    private void OnEnable()
    {
        // Nothing loads outside play mode or before InitializeAsync has set an address.
        if (!Application.isPlaying || string.IsNullOrEmpty(address)) return;
        EnsureBinding();
        Ready = binding.ShowAsync(address);
    }

    /// <summary>
    /// Clearing on disable means re-enabling starts a fresh load.
    /// </summary>
    private void OnDisable() => binding?.Clear();
    private void OnDestroy() => binding?.Clear();

    /// <summary>Shows or hides the authored torn-poster mesh; null images never reveal unrelated art.</summary>
    public void Display(Texture2D image, float aspect = 0f, WantedPosterPrintRegions printRegions = null)
    {
        if (paper == null)
            return;
        properties ??= new MaterialPropertyBlock();
        paper.GetPropertyBlock(properties);
        if (image == null)
        {
            // Clearing the whole block also drops the region vectors, so a later image starts from
            // a clean state.
            properties.Clear();
            paper.SetPropertyBlock(properties);
            paper.enabled = false;
            return;
        }
        properties.SetTexture(BaseMap, image);
        // Prefer the authored image aspect over the texture's own size.
        float sourceAspect = aspect > 0f ? aspect : (float)image.width / image.height;
        properties.SetVector(BaseMapTransform, WantedPosterLayout.TextureTransform(pageAspect, sourceAspect, paperBottom));
        properties.SetVector("_PosterPaperBounds", new Vector4(0f, paperBottom, 1f, 1f - paperBottom));
        // Without print regions the shader is flagged to use the plain whole-image fit.
        properties.SetFloat("_PosterLayout", printRegions == null ? 0f : 1f);
        if (printRegions != null)
        {
            // Keep source rectangles independent, but fit each one's actual ratio.
            var target = WantedPosterLayout.FitRegions(printRegions, sourceAspect, pageAspect, paperBottom);
            SetRegion("Header", printRegions.header, target.header);
            SetRegion("Portrait", printRegions.portrait, target.portrait);
            SetRegion("Caption", printRegions.caption, target.caption);
        }
        paper.SetPropertyBlock(properties);
        paper.enabled = true;
    }

    private void SetRegion(string name, Rect source, Rect target)
    {
        properties.SetVector($"_Poster{name}Source", new Vector4(source.x, source.y, source.width, source.height));
        properties.SetVector($"_Poster{name}Target", new Vector4(target.x, target.y, target.width, target.height));
    }
}
