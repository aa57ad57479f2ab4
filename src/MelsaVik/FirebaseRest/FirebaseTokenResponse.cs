namespace MelsaVik.FirebaseRest
{
    public sealed class FirebaseTokenResponse
    {
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// 0 when the field is missing or not an integer; the provider then uses its default
        /// lifetime.
        /// </summary>
        public int ExpiresInSeconds { get; set; }

        /// <summary>From the refresh response; null after a custom-token sign-in.</summary>
        public string UserId { get; set; }
    }
}
