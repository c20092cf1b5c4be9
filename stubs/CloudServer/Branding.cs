// Stand-in part: branding values by brand id (branding.json), the UI strings file served at
// /portal/strings_win.aspx by language, and the icons under icons/ in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class CloudServer
    {
        private void AddBrandingRoutes()
        {
            // {BrandId}: the brand's values from branding.json (brand id: list of Name/Value).
            // Asked before a login too, so no session is needed.
            Route("/api/branding", r =>
            {
                var brands = JsonConvert.DeserializeObject<Dictionary<string, JArray>>(File.ReadAllText(DataPath("branding.json")));
                JArray list;
                if (!brands.TryGetValue((string)r.Body["BrandId"] ?? "", out list))
                    return new { Success = false, Reason = "UnknownBrand" };
                return new { Success = true, MetaList = list };
            });
            // The UI strings in the language that the x-glad_strid header names (1033 without it):
            // strings/strings_win.<language id>.txt.
            RawRoute("/portal/strings_win.aspx", (r, resp) =>
            {
                string lang = r.Http.Headers["x-glad_strid"] ?? "1033";
                string file = DataPath("strings", "strings_win." + Path.GetFileName(lang) + ".txt");
                if (!File.Exists(file)) Send(resp, 404, "text/plain", new byte[0]);
                else Send(resp, 200, "text/plain; charset=utf-8", File.ReadAllBytes(file));
            });
            // The files of icons/ at /portal/icons/<name>.
            if (Directory.Exists(DataPath("icons")))
            {
                foreach (string f in Directory.GetFiles(DataPath("icons")))
                {
                    string name = Path.GetFileName(f);
                    RawRoute("/portal/icons/" + name, (r, resp) => Send(resp, 200, "image/x-icon", File.ReadAllBytes(DataPath("icons", name))));
                }
            }
        }

        private static void Send(HttpListenerResponse resp, int status, string type, byte[] data)
        {
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
            resp.OutputStream.Close();
        }
    }
}
