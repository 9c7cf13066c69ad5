using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LanralinSecure
{
    /// <summary>
    /// A sign-in token: who it is for and until when it holds.
    /// </summary>
    public class Token
    {
        public string Id { get; protected set; }
        public DateTime ExpiresAt { get; protected set; }

        /// <summary>
        /// Reads a token's text; an unreadable or expired token gives null and the reason in err.
        /// </summary>
        public static Token Parse(string text, Security.Config config, out string err)
        {
            CoreToken t;
            err = "";
            if (!CoreToken.TryParse(text, out t, false))
                err = "bad token";
            else if (t.ExpiresAt <= DateTime.Now)
                err = "token expired";
            return err == "" ? t : null;
        }
    }

    /// <summary>
    /// The token a client logs in to the Core with. Its text is "key=value" pairs joined by ";",
    /// each value escaped as a URI data string.
    /// </summary>
    public class CoreToken : Token
    {
        private static readonly string[] Keys = { "id", "kind", "user", "url", "software", "version", "machine", "expires" };

        private CoreToken() { }

        public CoreToken(string kind, string userId, string url, string software, string version, string machine, DateTime expiresAt)
        {
            Id = Guid.NewGuid().ToString("N");
            Kind = kind;
            UserId = userId;
            Url = url;
            Software = software;
            Version = version;
            Machine = machine;
            ExpiresAt = expiresAt;
        }

        public string Kind { get; private set; }
        public string UserId { get; private set; }
        public string Url { get; private set; }
        public string Software { get; private set; }
        public string Version { get; private set; }
        public string Machine { get; private set; }

        /// <summary>
        /// The token's text, one pair a line when multiLine.
        /// </summary>
        public string ToString(bool multiLine)
        {
            string[] values = { Id, Kind, UserId, Url, Software, Version, Machine, ExpiresAt.ToString("o", CultureInfo.InvariantCulture) };
            return string.Join(multiLine ? "\n" : ";", Keys.Select((k, i) => k + "=" + Uri.EscapeDataString(values[i] ?? "")));
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Reads a token's text; with checkExpiry an expired token is refused too.
        /// </summary>
        public static bool TryParse(string text, out CoreToken token, bool checkExpiry)
        {
            token = null;
            if (string.IsNullOrEmpty(text))
                return false;

            string[] pairs = text.Split(';', '\n');
            if (pairs.Length != Keys.Length)
                return false;

            string[] values = new string[Keys.Length];
            for (int i = 0; i < Keys.Length; i++)
            {
                if (!pairs[i].StartsWith(Keys[i] + "="))
                    return false;
                values[i] = Uri.UnescapeDataString(pairs[i].Substring(Keys[i].Length + 1));
            }

            DateTime expires;
            if (values[0] == "" || !DateTime.TryParse(values[7], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires))
                return false;
            if (checkExpiry && expires <= DateTime.Now)
                return false;

            token = new CoreToken
            {
                Id = values[0], Kind = values[1], UserId = values[2], Url = values[3], Software = values[4],
                Version = values[5], Machine = values[6], ExpiresAt = expires
            };
            return true;
        }
    }

    public static class Security
    {
        /// <summary>
        /// How tokens are read.
        /// </summary>
        public class Config { }

        /// <summary>
        /// The hash a session is known by once its token has logged in.
        /// </summary>
        public static ulong CalcTokenHash(string token)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToUInt64(sha.ComputeHash(Encoding.UTF8.GetBytes(token)), 0);
            }
        }
    }
}
