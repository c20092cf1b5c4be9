// Stand-in part: the signed-in user's account data: share-drive letters, own devices and user
// settings, read from driveletters.json, devices.json and usersettings.json in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class CloudServer
    {
        private void AddAccountRoutes()
        {
            // The signed-in user's share drives: driveletters.json (email: list of
            // DriveLetter/FolderName/UNC).
            Route("/api/driveletters", r =>
            {
                CloudUser u = Need(r);
                return new { Success = true, DriveLetterList = ForUser(ReadJson("driveletters.json"), u) ?? new JArray() };
            });
            // The signed-in user's devices: the entries of devices.json whose Owner is the user.
            Route("/api/devices", r =>
            {
                CloudUser u = Need(r);
                var devices = ((JArray)ReadJson("devices.json")).Where(d => string.Equals((string)d["Owner"], u.Email, StringComparison.OrdinalIgnoreCase));
                return new { Success = true, Devices = devices.Select(d => new { DeviceId = d["DeviceId"], Name = d["Name"], OSType = d["OSType"], LastSeen = d["LastSeen"] }) };
            });
            // {DeviceId}: the user's settings from usersettings.json (email: {"*": settings of all
            // devices, "<device id>": settings of that device, which win}).
            Route("/api/usersettings", r =>
            {
                CloudUser u = Need(r);
                var settings = new Dictionary<string, string>();
                JToken mine = ForUser(ReadJson("usersettings.json"), u);
                foreach (string part in new[] { "*", (string)r.Body["DeviceId"] ?? "" })
                {
                    if (mine == null || mine[part] == null) continue;
                    foreach (JProperty p in ((JObject)mine[part]).Properties()) settings[p.Name] = (string)p.Value;
                }
                return new { Success = true, MetaList = settings.Select(x => new { Name = x.Key, Value = x.Value }) };
            });
        }

        private JToken ReadJson(string name)
        {
            return JToken.Parse(File.ReadAllText(DataPath(name)));
        }

        private static JToken ForUser(JToken byEmail, CloudUser u)
        {
            return ((JObject)byEmail).Properties().Where(p => string.Equals(p.Name, u.Email, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();
        }
    }
}
