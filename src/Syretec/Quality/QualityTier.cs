/*
 * Quality tiers numbered 0 (VeryLow) to 3 (High), rising in declared order.
 */
namespace Syretec.Quality
{
    public enum QualityTier
    {
        VeryLow,
        Low,
        Medium,
        High,
    }
}
