/*
 * Plain data carriers for the outcome of cloud and client calls. Result holds the success flag,
 * the failure reason and a raw reply, and each subclass adds the typed data of one kind of reply:
 * login details, named values, drive letters, devices or folder contents. The types hold no logic,
 * so the code that fills them decides which properties are set.
 */
using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// The outcome of a cloud or client call. Context carries the reply (JSON where a caller sends
    /// it on); Reason says why a call failed.
    /// </summary>
    public class Result
    {
        public bool Success { get; set; }
        public string Reason { get; set; }
        public string Context { get; set; }
    }

    /// <summary>
    /// Reasons the cloud or the client give for a failed login, compared by name.
    /// </summary>
    public enum FAILED_REASON
    {
        /// <summary>
        /// As the first member, None has the value zero, so it is what a FAILED_REASON field holds
        /// until something else is assigned.
        /// </summary>
        None,
        ServerNotReachable,
        InvalidUserOrPassword,
        SecondAuthRequired,
        TwoFactorNotConfigured,
        InvalidSecondAuthCode,
        InvalidToken,
        NotAdmin,
    }

    public class UserInfo
    {
        public Guid UserGuid { get; set; }
        public Guid DomainId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool IsAdmin { get; set; }
    }

    public class LoginResult : Result
    {
        public UserInfo User { get; set; }
        public string Token { get; set; }
        public string Cookie { get; set; }
        public string NSEndPoint { get; set; }
        public string BackupNSEndPoint { get; set; }
        public long CurrentChangeId { get; set; }
        public string SecondAuthToken { get; set; }
        public string Context1 { get; set; }
        public string AppProxyToken { get; set; }
    }

    public class NamedValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class MetaResult : Result
    {
        /// <summary>
        /// The list starts empty, so a result with no values can be enumerated without a null
        /// check, though a setter can still replace it with null. The list properties of the other
        /// result types below start the same way.
        /// </summary>
        public List<NamedValue> MetaList { get; set; } = new List<NamedValue>();
    }

    public class GladDriveLetter
    {
        public string DriveLetter { get; set; }
        public string FolderName { get; set; }
        public string UNC { get; set; }
        public bool Replaced { get; set; }
    }

    public class DriveLetterListResult : Result
    {
        public List<GladDriveLetter> DriveLetterList { get; set; } = new List<GladDriveLetter>();
    }

    public class GladDevice
    {
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public string OSType { get; set; }
        public DateTime LastSeen { get; set; }
    }

    public class EnumDeviceResult : Result
    {
        public List<GladDevice> Devices { get; set; } = new List<GladDevice>();
    }

    public class FileNode
    {
        public string Key { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
    }

    public class DirResult : Result
    {
        public List<FileNode> Contents { get; set; } = new List<FileNode>();
    }
}
