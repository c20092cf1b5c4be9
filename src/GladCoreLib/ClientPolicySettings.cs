using System;
using System.Data;
using System.Data.Common;
using ClientShell;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// The device's policy settings, kept in the settings database under the DevicePolicy tag of
    /// CSSettings.
    /// </summary>
    public static class ClientPolicySettings
    {
        public const string TagDevicePolicy = "DevicePolicy";

        public static MetaResult GetDevicePolicySettings()
        {
            CSSettings.Initialize();
            MetaResult result = new MetaResult { Success = true };
            CSDatabaseInterface db = DBManager.GetSettingsDB();
            // Sorted by name so the list comes back in a stable order.
            using (DbCommand cmd = db.CreateDBCmd("SELECT Name, Value FROM CSSettings WHERE Tag=@Tag ORDER BY Name"))
            {
                db.AddParameter(cmd, "@Tag", TagDevicePolicy);
                DataTable dt = db.GetData(cmd);
                // A null table is a failure. An empty table is success with an empty list.
                if (dt == null) return new MetaResult { Success = false, Reason = "failed to read the policy settings" };
                foreach (DataRow row in dt.Rows)
                    result.MetaList.Add(new NamedValue { Name = (string)row[0], Value = row[1] as string });
            }
            return result;
        }

        public static void SetPolicySetting(string Name, string Value)
        {
            GTrace.TraceI("[ClientPolicySettings][set]" + Name + "=" + Value);
            // Written under the DevicePolicy tag, so GetDevicePolicySettings returns it.
            CSSettings.SetSingleSetting(Name, TagDevicePolicy, Value);
        }
    }
}
