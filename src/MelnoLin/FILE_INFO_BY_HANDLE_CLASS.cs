namespace MelnoLin
{
    /// <summary>
    /// The information class of GetFileInformationByHandleEx, as in the Windows SDK.
    /// </summary>
    public enum FILE_INFO_BY_HANDLE_CLASS
    {
        FileAttributeTagInfo = 9,
    }
}
