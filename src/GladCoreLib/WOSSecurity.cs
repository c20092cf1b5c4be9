using System;
using Newtonsoft.Json;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// The login token of the last session, for a token login at the next start.
    /// </summary>
    public class SavedTokenInfo
    {
        public string AccessPoint { get; set; }
        public string UserName { get; set; }
        public string Token { get; set; }
    }

    public static class WOSSecurity
    {
        /// <summary>
        /// The token that ClientCtrl.SaveLoginSession kept, or null when there is none.
        /// </summary>
        public static SavedTokenInfo GetSavedLoginToken()
        {
            try
            {
                string json = WOSSettings.GetString(ClientCtrl.SavedSessionSetting);
                if (string.IsNullOrEmpty(json)) return null;
                LoginResult lr = JsonConvert.DeserializeObject<LoginResult>(json);
                if (string.IsNullOrEmpty(lr.Token)) return null;
                return new SavedTokenInfo
                {
                    AccessPoint = CSSettings.GetSingleSetting("LastAccessPoint", CSSettings.TagLastSession),
                    UserName = CSSettings.GetSingleSetting("CurrentUser", CSSettings.TagLastSession),
                    Token = lr.Token,
                };
            }
            catch (Exception e)
            {
                GTrace.TraceException("[WOSSecurity][GetSavedLoginToken]", e);
                return null;
            }
        }
    }
}
