/*
 * Reads claims from the middle segment of a JWT by base64url-decoding it and parsing it as JSON.
 * The signature is not checked. Any malformed input gives null rather than an exception.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MelsaVik.FirebaseRest
{
    /// <summary>Reads claims from a JWT's base64url payload without verifying it.</summary>
    public static class JwtPayloadReader
    {
        public static string GetUserId(string jwt)
        {
            // Prefers user_id and falls back to sub when user_id is absent or null.
            return GetClaim(jwt, "user_id", "sub");
        }

        /// <summary>First present, non-null claim among the names, as a string.</summary>
        public static string GetClaim(string jwt, params string[] claimNames)
        {
            JObject payload = ReadPayload(jwt);
            if (payload == null)
                return null;
            foreach (string claimName in claimNames)
            {
                JToken value = payload[claimName];
                // A JSON null counts as absent, so the next claim name is tried.
                if (value != null && value.Type != JTokenType.Null)
                    return (string)value;
            }
            return null;
        }

        private static JObject ReadPayload(string jwt)
        {
            if (string.IsNullOrEmpty(jwt))
                return null;
            string[] parts = jwt.Split('.');
            // At least a header and a payload segment are required; the signature segment is never
            // read.
            if (parts.Length < 2)
                return null;
            try
            {
                byte[] payloadBytes = Base64UrlDecode(parts[1]);
                string payloadJson = Encoding.UTF8.GetString(payloadBytes);
                return JObject.Parse(payloadJson);
            }
            catch (Exception)
            {
                // Bad base64, bad UTF-8 or bad JSON all give null, so callers only need a null
                // check.
                return null;
            }
        }

        private static byte[] Base64UrlDecode(string value)
        {
            // Base64url uses '-' and '_' where standard base64 uses '+' and '/'.
            string base64 = value
                .Replace('-', '+')
                .Replace('_', '/');
            // Restores the stripped padding: a 22-character segment (22 % 4 = 2) becomes 24 with
            // "==". A remainder of 1 cannot be valid, so FromBase64String throws and ReadPayload
            // returns null.
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }
            return Convert.FromBase64String(base64);
        }
    }
}
