/*
 * Chooses how a write is delivered; BestEffort is the first member, so it is also the enum's
 * default value.
 */
namespace MelsaVik.FirebaseRest
{
    public enum WriteDelivery
    {
        BestEffort,
        Durable
    }
}
