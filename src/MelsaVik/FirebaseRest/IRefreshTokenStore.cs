/*
 * Keeps one stored session: Save records a refresh token with its user id, Load reads it back and
 * Clear removes it.
 */
namespace MelsaVik.FirebaseRest
{
    public interface IRefreshTokenStore
    {
        StoredSession Load();
        void Save(string refreshToken, string userId);
        void Clear();
    }
}
