using System;
using System.Linq;

namespace CloudServer
{
    public partial class CloudServer
    {
        private void AddLoginRoutes()
        {
            // Password login: {User, Password}. A user with a second factor gets no session yet.
            Route("/api/login", r =>
            {
                string email = (string)r.Body["User"];
                CloudUser u = Users().FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
                if (u == null || u.Password != (string)r.Body["Password"])
                    return new { Success = false, Reason = "InvalidUserOrPassword" };
                return LoginReply(u, NewSession(u));
            });
            // Token login: the session token of an earlier login.
            Route("/api/tokenlogin", r =>
            {
                CloudUser u = Need(r);
                return LoginReply(u, r.Token);
            });
        }

        protected object LoginReply(CloudUser u, string token)
        {
            return new
            {
                Success = true,
                Token = token,
                Cookie = "session=" + token,
                NSEndPoint = AccessPoint + "/ns",
                BackupNSEndPoint = AccessPoint + "/ns",
                CurrentChangeId = mChangeId,
                AppProxyToken = "proxy-" + token,
                User = new { u.UserGuid, u.DomainId, u.Email, u.FirstName, u.LastName, u.IsAdmin },
            };
        }

        /// <summary>
        /// The id of the newest change in the file store's feed (0 until there is one).
        /// </summary>
        protected long mChangeId = 0;
    }
}
