namespace GladCoreLib
{
    /// <summary>
    /// Calls to the cloud's namespace service at the access point.
    /// </summary>
    public class NamespaceAPIBase
    {
        /// <summary>
        /// The application-proxy token of the signed-in session; empty until a login sets it.
        /// </summary>
        public static string AppProxyToken { get; protected set; }
    }
}
