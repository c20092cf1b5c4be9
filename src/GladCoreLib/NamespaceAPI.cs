using System;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// Login calls to the cloud. A successful login makes its access point and token the session's.
    /// </summary>
    public class NamespaceAPI : NamespaceAPIBase
    {
        public static LoginResult LoginToCloud(string AccessPoint, string UserName, string Password)
        {
            return Session(AccessPoint, Call<LoginResult>(AccessPoint, "/api/login", new { User = UserName, Password = Password }));
        }

        /// <summary>
        /// Logs in with a one-time login ticket.
        /// </summary>
        public static LoginResult TicketLogin(string AccessPoint, string Ticket)
        {
            return Session(AccessPoint, Call<LoginResult>(AccessPoint, "/api/ticketlogin", new { Ticket = Ticket }));
        }

        /// <summary>
        /// Logs in again with the token of an earlier session.
        /// </summary>
        public static LoginResult LoginToCloud(string AccessPoint, string SessionToken)
        {
            return Session(AccessPoint, Call<LoginResult>(AccessPoint, "/api/tokenlogin", null, SessionToken));
        }

        /// <summary>
        /// The second step of a login that answered SecondAuthRequired: its Context1 and the code.
        /// </summary>
        public static LoginResult SecondStepAuth(string AccessPoint, string Context1, string Code)
        {
            return Session(AccessPoint, Call<LoginResult>(AccessPoint, "/api/secondstepauth", new { Context1 = Context1, Code = Code }));
        }

        /// <summary>
        /// The signed-in user's settings for a device.
        /// </summary>
        public static MetaResult XAGetUserSettings(string DeviceId)
        {
            return Call<MetaResult>("/api/usersettings", new { DeviceId = DeviceId });
        }

        protected static LoginResult Session(string AccessPoint, LoginResult lr)
        {
            if (lr.Success)
            {
                mAccessPoint = AccessPoint;
                mSessionToken = lr.Token;
                AppProxyToken = lr.AppProxyToken;
            }
            return lr;
        }
    }
}
