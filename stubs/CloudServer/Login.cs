// Stand-in part: password, second-factor, ticket and token logins, with the sessions kept in
// sessions.json in the data folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace CloudServer
{
    public partial class CloudServer
    {
        /// <summary>
        /// A password login of a user with a second factor, waiting for its code.
        /// </summary>
        private class PendingLogin
        {
            public CloudUser User;
            public string SecondAuthToken;
            public string Code;
        }

        private readonly ConcurrentDictionary<string, PendingLogin> mPending = new ConcurrentDictionary<string, PendingLogin>();
        private readonly object mSessionFileLock = new object();

        private void AddLoginRoutes()
        {
            LoadSessions();
            // Password login: {User, Password}. A user with a second factor gets no session yet:
            // the reply's Context1 names the pending login, its SecondAuthToken asks for the code.
            Route("/api/login", r =>
            {
                string email = (string)r.Body["User"];
                CloudUser u = Users().FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
                if (u == null || u.Password != (string)r.Body["Password"])
                    return new { Success = false, Reason = "InvalidUserOrPassword" };
                if (u.SecondFactor)
                {
                    string id = NewId();
                    mPending[id] = new PendingLogin { User = u, SecondAuthToken = NewId() };
                    return new { Success = false, Reason = "SecondAuthRequired", Context = "SecondAuthRequired", Context1 = id, SecondAuthToken = mPending[id].SecondAuthToken };
                }
                return LoginReply(u, NewSavedSession(u));
            });
            // Ticket login: {Ticket}, a one-time ticket of tickets.json (ticket -> user's email),
            // used up by the login.
            Route("/api/ticketlogin", r =>
            {
                string ticket = (string)r.Body["Ticket"];
                CloudUser u = null;
                lock (mSessionFileLock)
                {
                    string path = DataPath("tickets.json");
                    var tickets = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
                    string email;
                    if (ticket != null && tickets.TryGetValue(ticket, out email))
                    {
                        u = Users().FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
                        tickets.Remove(ticket);
                        File.WriteAllText(path, JsonConvert.SerializeObject(tickets, Formatting.Indented));
                    }
                }
                if (u == null) return new { Success = false, Reason = "InvalidTicket" };
                return LoginReply(u, NewSavedSession(u));
            });
            // Token login: the session token of an earlier login.
            Route("/api/tokenlogin", r =>
            {
                CloudUser u = Need(r);
                return LoginReply(u, r.Token);
            });
            // {SecondAuthToken}: a new six-digit code for the pending login, mailed to the user
            // (written to mail/<email>.txt in the data folder).
            Route("/api/send2facode", r =>
            {
                string token = (string)r.Body["SecondAuthToken"];
                PendingLogin p = mPending.Values.FirstOrDefault(x => x.SecondAuthToken == token);
                if (p == null) return new { Success = false, Reason = "InvalidToken" };
                byte[] b = new byte[4];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                p.Code = (BitConverter.ToUInt32(b, 0) % 1000000).ToString("D6");
                Directory.CreateDirectory(DataPath("mail"));
                File.WriteAllText(DataPath("mail", p.User.Email + ".txt"),
                    "To: " + p.User.Email + "\nSubject: Your sign-in code\n\nYour sign-in code is " + p.Code + "\n");
                return new { Success = true };
            });
            // {Context1, Code}: the second step; the mailed code gives the session.
            Route("/api/secondstepauth", r =>
            {
                PendingLogin p;
                if (!mPending.TryGetValue((string)r.Body["Context1"] ?? "", out p))
                    return new { Success = false, Reason = "InvalidToken" };
                if (p.Code == null || p.Code != (string)r.Body["Code"])
                    return new { Success = false, Reason = "InvalidSecondAuthCode" };
                mPending.TryRemove((string)r.Body["Context1"], out p);
                return LoginReply(p.User, NewSavedSession(p.User));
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

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// A new session, kept in sessions.json (token: email) so that it outlives a restart.
        /// </summary>
        private string NewSavedSession(CloudUser u)
        {
            string token = NewSession(u);
            lock (mSessionFileLock)
                File.WriteAllText(DataPath("sessions.json"), JsonConvert.SerializeObject(mSessions.ToDictionary(x => x.Key, x => x.Value.Email), Formatting.Indented));
            return token;
        }

        private void LoadSessions()
        {
            if (!File.Exists(DataPath("sessions.json"))) return;
            var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(DataPath("sessions.json")));
            List<CloudUser> users = Users();
            foreach (var s in saved)
            {
                CloudUser u = users.FirstOrDefault(x => x.Email == s.Value);
                if (u != null) mSessions[s.Key] = u;
            }
        }
    }
}
