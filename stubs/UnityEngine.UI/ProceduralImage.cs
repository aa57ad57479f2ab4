// Stand-in for Procedural UI Image (UnityEngine.UI.ProceduralImage): an Image whose rounded shape is drawn procedurally; here it keeps the Image's state and draws nothing more.
namespace UnityEngine.UI.ProceduralImage
{
    public partial class ProceduralImage : Image
    {
    }
}
