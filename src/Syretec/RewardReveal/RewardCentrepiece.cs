/*
 * Three kinds of centrepiece a reward reveal can show; ItemIcon is 0 and so the default.
 */
namespace Syretec.RewardReveal
{
    public enum RewardCentrepiece
    {
        ItemIcon,
        SkinSilhouette,
        Portrait,
    }
}
