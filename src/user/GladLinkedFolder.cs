namespace user
{
    /// <summary>
    /// A local folder attached to a cloud folder.
    /// </summary>
    public class GladLinkedFolder
    {
        public string LocalFolder { get; set; }
        public string CloudFolder { get; set; }
    }
}
