namespace GladCoreLib
{
    /// <summary>
    /// What the client library asks of the client program.
    /// </summary>
    public interface IGladClientInterface
    {
        /// <summary>
        /// Signs the user out; with DeleteToken the saved login token goes too.
        /// </summary>
        void LogoutClient(bool DeleteToken);
    }
}
