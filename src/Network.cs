/*
 * Checks server health over HTTPS. GetJson fetches one small JSON object with timeouts, no
 * redirects and a 32 KB cap. ParseStatus turns the status document into a RealmSnapshot, and
 * CheckLogin confirms that the login endpoint serves the expected form. Fetch runs both in turn
 * and catches their exceptions, so it returns a snapshot with TlsChecked set instead of throwing
 * from either request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;

namespace SeltaLor
{
    /// <summary>
    /// Result of one check. State holds a Words key: checking, online, offline or unknown. Players
    /// and Capacity are set only for a fully valid online status, and Diagnostic keeps the last
    /// exception's type name.
    /// </summary>
    sealed class RealmSnapshot
    {
        internal string State = "checking";
        internal int? Players;
        internal int? Capacity;
        internal bool TlsReady;
        internal bool TlsChecked;
        internal string Diagnostic = "";
    }

    static class Network
    {
        internal static Dictionary<string, object> GetJson(string uri)
        {
            Uri parsed = new Uri(uri);
            // Plain HTTP and URLs with embedded credentials are refused before any request is
            // made.
            if (parsed.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(parsed.UserInfo)) throw new InvalidDataException("https_required");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(parsed);
            request.Method = "GET";
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            // Only a 200 response is accepted, so with redirects off a redirect reply fails
            // instead of being followed.
            request.AllowAutoRedirect = false;
            request.UserAgent = "CALDANO.Party/" + Config.Version;
            request.Accept = "application/json";
            request.Proxy = WebRequest.DefaultWebProxy;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("http_status");
                using (Stream input = response.GetResponseStream()) using (MemoryStream output = new MemoryStream()) {
                    byte[] buffer = new byte[2048];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        // Counts bytes as they arrive: a body of exactly 32768 bytes is read,
                        // while one byte more throws, so an oversized reply is stopped without
                        // being read in full.
                        if (output.Length + read > 32768) throw new InvalidDataException("response_too_large");
                        output.Write(buffer, 0, read);
                    }
                    return Config.Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(output.ToArray()));
                }
            }
        }

        internal static bool CheckLogin()
        {
            Dictionary<string, object> login = GetJson(Config.LoginUrl);
            object type, srp, inputsValue;
            // The reply must declare a LOGIN_FORM whose srp_url equals LoginUrl plus srp/, and it
            // must list inputs. Any missing or different field gives false rather than an
            // exception.
            if (login == null || !login.TryGetValue("type", out type) || Convert.ToString(type, System.Globalization.CultureInfo.InvariantCulture) != "LOGIN_FORM"
                || !login.TryGetValue("srp_url", out srp) || Convert.ToString(srp, System.Globalization.CultureInfo.InvariantCulture) != Config.LoginUrl + "srp/"
                || !login.TryGetValue("inputs", out inputsValue)) return false;
            System.Collections.IEnumerable inputs = inputsValue as System.Collections.IEnumerable;
            // Inputs that cannot be enumerated give false. A string would enumerate as characters,
            // none of them a dictionary, and would also end in false.
            if (inputs == null) return false;
            HashSet<string> ids = new HashSet<string>();
            foreach (object value in inputs) {
                Dictionary<string, object> input = value as Dictionary<string, object>;
                object id;
                if (input != null && input.TryGetValue("input_id", out id)) ids.Add(Convert.ToString(id, System.Globalization.CultureInfo.InvariantCulture));
            }
            // Extra inputs are ignored and duplicates collapse; both account_name and password
            // must be present.
            return ids.Contains("account_name") && ids.Contains("password");
        }

        internal static RealmSnapshot ParseStatus(Dictionary<string, object> d, DateTime utcNow)
        {
            RealmSnapshot realm = new RealmSnapshot { State = "unknown" };
            object stateValue, updatedValue, buildValue;
            if (d == null || !d.TryGetValue("state", out stateValue) || !d.TryGetValue("updatedAt", out updatedValue)
                || !d.TryGetValue("build", out buildValue) || Convert.ToString(buildValue, System.Globalization.CultureInfo.InvariantCulture) != Config.ClientVersion) return realm;
            DateTime updated;
            // updatedAt is read as UTC and must lie between 45 seconds before and 10 seconds after
            // utcNow. At 12:00:00, a stamp of 11:59:20 passes and 11:59:10 fails.
            if (!DateTime.TryParse(Convert.ToString(updatedValue, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out updated)
                || (utcNow - updated).TotalSeconds > 45 || (updated - utcNow).TotalSeconds > 10) return realm;
            string state = Convert.ToString(stateValue, System.Globalization.CultureInfo.InvariantCulture);
            if (state != "online" && state != "offline") return realm;
            realm.State = state;
            object onlineValue, capacityValue;
            int online, capacity;
            // An online state needs whole numbers: 0 to 100000 players and a capacity of 1 to
            // 5000, or it is reported as unknown. A player count above capacity still passes, and
            // an offline state leaves both counts null.
            if (state == "online" && d.TryGetValue("online", out onlineValue) && onlineValue != null
                && Int32.TryParse(Convert.ToString(onlineValue, System.Globalization.CultureInfo.InvariantCulture), out online) && online >= 0 && online <= 100000
                && d.TryGetValue("capacity", out capacityValue)
                && Int32.TryParse(Convert.ToString(capacityValue, System.Globalization.CultureInfo.InvariantCulture), out capacity) && capacity >= 1 && capacity <= 5000) {
                realm.Players = online;
                realm.Capacity = capacity;
            } else if (state == "online") realm.State = "unknown";
            return realm;
        }

        internal static RealmSnapshot Fetch()
        {
            RealmSnapshot realm;
            try {
                realm = ParseStatus(GetJson(Config.StatusUrl), DateTime.UtcNow);
            } catch (Exception ex) { realm = new RealmSnapshot { State = "unknown", Diagnostic = ex.GetType().Name }; }
            // The login probe runs even when the status request failed. Its own failure replaces
            // any earlier Diagnostic and leaves TlsReady false.
            try { realm.TlsReady = CheckLogin(); } catch (Exception ex) { realm.Diagnostic = ex.GetType().Name; }
            realm.TlsChecked = true;
            return realm;
        }
    }
}
