using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// Calls to the cloud at the access point: JSON over HTTP, the session token in the
    /// X-Session-Token header.
    /// </summary>
    public class NamespaceAPIBase
    {
        /// <summary>
        /// The access point and session token of the signed-in session; set by a login.
        /// </summary>
        public static string mAccessPoint = null;
        public static string mSessionToken = null;

        /// <summary>
        /// The application-proxy token of the signed-in session; empty until a login sets it.
        /// </summary>
        public static string AppProxyToken { get; protected set; }

        /// <summary>
        /// Posts body as JSON to the access point's path and reads the reply as T. An access point
        /// that does not answer gives a failed T whose Reason is ServerNotReachable; a failure reply
        /// gives the server's reason.
        /// </summary>
        public static T Call<T>(string accessPoint, string path, object body, string token = null) where T : Result, new()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(accessPoint.TrimEnd('/') + path);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 30000;
                if (!string.IsNullOrEmpty(token)) request.Headers["X-Session-Token"] = token;
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body ?? new object()));
                using (Stream s = request.GetRequestStream())
                    s.Write(data, 0, data.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                    return Read<T>(response);
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                using (var response = (HttpWebResponse)e.Response)
                    return Read<T>(response);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[NamespaceAPI][Call]" + path + ":" + e.Message);
                return new T { Success = false, Reason = FAILED_REASON.ServerNotReachable.ToString() };
            }
        }

        /// <summary>
        /// A call in the signed-in session.
        /// </summary>
        public static T Call<T>(string path, object body) where T : Result, new()
        {
            if (string.IsNullOrEmpty(mAccessPoint))
                return new T { Success = false, Reason = FAILED_REASON.InvalidToken.ToString() };
            return Call<T>(mAccessPoint, path, body, mSessionToken);
        }

        /// <summary>
        /// Asks the cloud to mail the second-step code of a login that needs it (the login's
        /// SecondAuthToken).
        /// </summary>
        public static Result Send2FCodeToEmail(string ap, string token)
        {
            return Call<Result>(ap, "/api/send2facode", new { SecondAuthToken = token });
        }

        /// <summary>
        /// The branding values of a brand; asked before a login too, so it needs no session.
        /// </summary>
        public static MetaResult GetBrandingSettings(string ap, string brId)
        {
            return Call<MetaResult>(ap, "/api/branding", new { BrandId = brId });
        }

        /// <summary>
        /// The share drives that the signed-in user maps to drive letters.
        /// </summary>
        public static DriveLetterListResult GetDriveLetterList()
        {
            return Call<DriveLetterListResult>("/api/driveletters", null);
        }

        public static EnumDeviceResult XAGetOwnDevices()
        {
            return Call<EnumDeviceResult>("/api/devices", null);
        }

        private static T Read<T>(HttpWebResponse response) where T : Result, new()
        {
            string text = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
            T result = null;
            try { result = JsonConvert.DeserializeObject<T>(text); } catch (JsonException) { }
            if (result == null)
                return new T { Success = false, Reason = "HTTP " + (int)response.StatusCode };
            return result;
        }
    }
}
