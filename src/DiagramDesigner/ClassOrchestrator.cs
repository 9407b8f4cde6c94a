/*
 * Wraps a REST orchestrator server for robot, asset and asset-group records. Initialize must
 * succeed first: it reads the server address and robot id from the INI robot settings file,
 * normalizes the address and builds the Basic Authorization value, and every request method
 * refuses to run until then. Each request opens a new Rest.HttpRequest with the shared timeout,
 * Authorization value and client certificate, and builds its URL through _Url. It then turns
 * sentinel bodies such as "false", "null" or "[]" and JSON error fields into PSResult errors. The
 * nested item classes are the JSON shapes that responses deserialize into, and every failure goes
 * through Error, which logs most of them when a log file is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MainHelpers;
using Newtonsoft.Json;

namespace DiagramDesigner
{
    public class ClassOrchestrator
    {
        /// <summary>
        /// Set only at the end of a successful Initialize, so a failed Initialize leaves it false
        /// and the next call reads the settings again.
        /// </summary>
        private bool IsInitialized = false;

        /// <summary>
        /// Holds "Basic " plus the encoded robot id once Initialize succeeds; every request sends
        /// it as its Authorization value.
        /// </summary>
        private string AuthorizationBasic = "";
        private string OrkestrServer = null;
        private string OrkestrRobotId = null;
        /// <summary>
        /// Stays null outside the Lorrotix modes, which makes WriteLog do nothing; it is also
        /// passed to each response's ToString call.
        /// </summary>
        private string FileLog = null;

        /// <summary>
        /// Multiplied by 1000 for both the connect and the read/write limits of every request, so
        /// the default 120 becomes 120000.
        /// </summary>
        public int Timeout = 120;
        /// <summary>
        /// Initialize overwrites this with OrkestrRobotId; JobGuid is only written to the log in
        /// the code here.
        /// </summary>
        public string RobotGuid = "";
        public string JobGuid = "";

        /// <summary>
        /// Backed by the static OrchestratorVStatic, so setting it through one instance changes the
        /// value seen by every instance.
        /// </summary>
        public int OrchestratorV { get { return OrchestratorVStatic; } set { OrchestratorVStatic = value; } }

        public static bool IsOldVersionParameters = true;

        public PSResult Initialize()
        {
            // Repeated calls after a success return at once without reading the settings file
            // again.
            if (IsInitialized)
                return PSResult.Success();

            var file_setting = Paths.FileRobotSetting;
            // LoadSetting swallows its own errors, so a missing or malformed file surfaces only as
            // the empty-parameter check below.
            this.LoadSetting(file_setting);
            if (Paths.IsLorrotixTest || Paths.IsLorrotix)
            {
                FileLog = System.IO.Path.Combine(Paths.PathLog, "Orchestrator.log");
            }

            WriteLog($"OrkestrServer: {OrkestrServer}; OrkestrRobotId: {OrkestrRobotId}; Timeout: {Timeout}; OrchestratorV: { OrchestratorV}; JobGuid: {JobGuid}");
            // Both values must be present; if either is null or empty, the object stays
            // uninitialized and all request methods return the "not initialized" error.
            if (string.IsNullOrEmpty(OrkestrServer) || string.IsNullOrEmpty(OrkestrRobotId))
            {
                return Error("OrkestrServer, OrkestrRobotId parameters are not set");
            }

            RobotGuid = OrkestrRobotId;
            OrkestrServer = OrkestrServer.TrimEnd(new Char[] { '/' });
            if (!OrkestrServer.StartsWith("http")) OrkestrServer = OrkestrServer.Insert(0, "https://");
            AuthorizationBasic = "Basic " + ClassSystem.ToBase64(OrkestrRobotId);

            IsInitialized = true;
            return PSResult.Success();
        }

        /// <summary>
        /// Static, so it is shared across all ClassOrchestrator instances through the OrchestratorV
        /// property.
        /// </summary>
        public static int OrchestratorVStatic = 0;

        /// <summary>
        /// Reads section "Main" of the INI file as UTF-8 and passes the OrkestrServer and
        /// OrkestrRobotId values through ClassSystem.FromBase64 before storing them.
        /// </summary>
        void LoadSetting(string fileSetting)
        {
            try
            {
                var parser = new IniParser.FileIniDataParser();
                var data = parser.ReadFile(fileSetting, Encoding.UTF8);

                OrkestrServer = ClassSystem.FromBase64(data["Main"]["OrkestrServer"]);
                OrkestrRobotId = ClassSystem.FromBase64(data["Main"]["OrkestrRobotId"]);
            }
            catch
            {
                // Any failure, such as a missing file, section or key, leaves the fields as they
                // were, which is null on first use.
                return;
            }

        }

        /// <summary>
        /// Every failure path in the class returns through here; a message containing "404 - Not
        /// Found" is replaced by a fixed text and is not logged, while any other message is logged
        /// and returned unchanged.
        /// </summary>
        PSResult Error(string v)
        {
            if(v.Contains("404 - Not Found")){
                return PSResult.Error("This functionality is not available in the current version of the orchestrator.");
            }
            WriteLog(v);
            return PSResult.Error(v);
        }

        public void WriteLog(string text)
        {
            // Logging stays off unless Initialize set FileLog, which happens only in the Lorrotix
            // or Lorrotix test modes.
            if (FileLog == null)
                return;

            // Write failures are ignored so that logging can never make an orchestrator call fail.
            try
            {
                System.IO.File.AppendAllText(FileLog, $"{System.DateTime.Now}: {text}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Leading slashes are stripped so callers may pass "/api/..." or "api/..." and both give
        /// "{server}/api/..."; each built URL is also logged.
        /// </summary>
        private string _Url(string v)
        {
            v = v.TrimStart(new Char[] { '/' });
            var url = $"{OrkestrServer}/{v}";
            WriteLog(url);
            return url;
        }
        /// <summary>
        /// Sends a DELETE for the task; the body is not inspected, so any response that does not
        /// throw counts as success.
        /// </summary>
        public PSResult RemoveTask(string task_guid)
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    // Request failures are expected to surface as exceptions from Delete or
                    // ToString and are turned into errors by the catch below.
                    response = http.Delete(_Url($"api/task/delete/{task_guid}")).ToString(FileLog);
                    return PSResult.Success();
                }
            }
            catch (Exception ex)
            {
                // In Lorrotix test mode the raw body is appended to the message; it is still ""
                // when the exception came before a response was read.
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Minimal response shape used by the update calls, where only the error field matters.
        /// </summary>
        [Serializable]
        public class ErrorItem
        {
            [JsonProperty("error")] public string error { get; set;} = "";

            /// <summary>
            /// True when the server put a non-empty error text into the JSON body.
            /// </summary>
            [JsonIgnore] public bool IsError { get { return error.IsNotEmpty(); } }

            public string RawData = null;

            /// <summary>
            /// Returns "" rather than null when the error field was set to null by the JSON.
            /// </summary>
            public override string ToString()
            {
                return error ?? "";
            }
        }

        ///<summary>Получаем робота/машину
        /// по id
        ///</summary>
        public PSResult GetRobot(string robot_guid)
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                // The guid is URL-encoded because it becomes a path segment of the request URL.
                robot_guid = System.Web.HttpUtility.UrlEncode(robot_guid);
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    response = http.Get(_Url($"/api/robot/read/{robot_guid}")).ToString(FileLog);
                    // "false", "null" and "[]" are bodies that carry no robot, so each is reported
                    // as not found before any deserialization is tried.
                    if (response == "false") return Error("Robot not found");
                    if (response == "null") return Error("Robot not found");
                    if (response == "[]") return Error("Robot not found");

                    // The body must be a single JSON object; an error field in it turns the call
                    // into a failure carrying the server's message.
                    var robotArr = Newtonsoft.Json.JsonConvert.DeserializeObject<RobotItem>(response);
                    if (robotArr == null) return Error("Task not found");
                    if (robotArr.IsError) return Error(robotArr.error);
                    // Keeps the unparsed body next to the parsed fields, and the item is returned
                    // through PSResult.SuccessRaw.
                    robotArr.RawData = response;
                    robotArr.Initialize();
                    return PSResult.SuccessRaw(robotArr);
                }
            }
            catch (Exception ex)
            {
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }

        /// <summary>
        /// JSON shape of a single asset as returned by the read and create calls; text assets and
        /// login/password assets share it.
        /// </summary>
        [Serializable]
        public class AssetItem
        {
            /// <summary>
            /// Login/password assets store the login in the "text" field, so login simply reads
            /// text.
            /// </summary>
            [JsonIgnore] public string login { get { return text; } }

            [JsonProperty("id")] public string id { get; set;} = "";
            [JsonProperty("guid")] public string guid { get; set;} = "";
            [JsonProperty("group_id")] public string group_id { get; set;} = "";
            [JsonProperty("name")] public string name { get; set;} = "";
            [JsonProperty("text")] public string text { get; set;} = "";
            [JsonProperty("password")] public string password { get; set;} = "";
            [JsonProperty("password_expiration")] public string password_expiration { get; set;} = "";

            [JsonProperty("error")] public string error { get; set;} = "";
            [JsonIgnore] public bool IsError { get { return error.IsNotEmpty(); } }
            /// <summary>
            /// Converts the string field through ToInt64 and ClassSystem.UnixTimeStampToDateTime,
            /// so null, "false" or unparsable text all become timestamp 0.
            /// </summary>
            [JsonIgnore] public DateTime PasswordExpiration
            {
                get { return ClassSystem.UnixTimeStampToDateTime(ToInt64(password_expiration)); }
            }

            /// <summary>
            /// Accepts "true"/"false" in any letter case as 1/0, because the JSON field may carry a
            /// boolean-like string; for example "abc" gives 0 and "1700000000" gives 1700000000.
            /// </summary>
            private Int64 ToInt64(string value)
            {
                if (value == null)
                    return 0;
                if (value.ToLower() == "false")
                    value = "0";
                if (value.ToLower() == "true")
                    value = "1";

                Int64 i = 0;
                return Int64.TryParse(value, out i) ? i : 0;
            }

            /// <summary>
            /// Not mapped with JsonProperty; GetAsset fills it with the raw response body after
            /// deserialization.
            /// </summary>
            public string RawData = null;

        }

        /// <summary>
        /// JSON shape of an asset group; created and updated are kept as raw strings in jsoncreated
        /// and jsonupdated.
        /// </summary>
        [Serializable]
        public class AssetGroupItem
        {
            [JsonProperty("id")] public string id { get; set;} = "";
            [JsonProperty("guid")] public string guid { get; set;} = "";
            [JsonProperty("name")] public string name { get; set;} = "";
            [JsonProperty("description")] public string description { get; set;} = "";
            [JsonProperty("created")] public string jsoncreated { get; set; } = "";
            [JsonProperty("updated")] public string jsonupdated { get; set; } = "";
            [JsonProperty("is_deleted")] public string is_deleted { get; set; } = "";
            [JsonProperty("account_id")] public string account_id { get; set; } = "";
            [JsonProperty("object_folder_id")] public string object_folder_id { get; set; } = "";
            
            [JsonProperty("error")] public string error { get; set; } = "";

            [JsonIgnore] public bool IsError { get { return error.IsNotEmpty(); } }
        }

        /// <summary>
        /// Reads every asset group as a JSON array; a "[]" body is not treated as an error and
        /// yields a success whose RawResult is an empty array.
        /// </summary>
        public PSResult GetAllAssetGroup()
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    response = http.Get(_Url($"/api/assetGroup/read")).ToString(FileLog);
                    // The whole body is logged here in addition to the logging done by ToString.
                    WriteLog(response);
                    if (response == "false") return Error("assetGroup not found");
                    if (response == "null") return Error("assetGroup not found");

                    // Deserializing into an array means an object-shaped body, such as an error
                    // object, throws and is reported through the catch block.
                    var arr = Newtonsoft.Json.JsonConvert.DeserializeObject<AssetGroupItem[]>(response);
                    if (arr == null) return Error("Not found");
                    var result = PSResult.Success();
                    result.RawResult = arr;
                    return result;
                }
            }
            catch (Exception ex)
            {
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }

        /// <summary>
        /// POSTs name and description; the server's reply is expected to be the created group or an
        /// object with an error field.
        /// </summary>
        internal PSResult CreateAssetGroup(string name, string description)
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    http.AddParam("name", name);
                    http.AddParam("description", description);

                    response = http.Post(_Url($"/api/assetGroup/create")).ToString(FileLog);
                    WriteLog("request => "+response);
                    // "false" or "[]" means the server created nothing, so no deserialization is
                    // tried.
                    if (response == "false") return Error("assetGroup not created");
                    if (response == "[]") return Error("assetGroup not created");

                    var result = Newtonsoft.Json.JsonConvert.DeserializeObject<AssetGroupItem>(response);
                    if (result == null) return Error("assetGroup not created");
                    if (result.IsError) return Error(result.error);
                    var psResult = PSResult.Success();
                    psResult.RawResult = result;
                    return psResult;
                }
            }
            catch (Exception ex)
            {
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Same as the two-argument overload with no group filter.
        /// </summary>
        public PSResult GetAsset(string asset_guid)
        {
            return GetAsset(asset_guid, null);
        }

        public PSResult GetAsset(string asset_guid, string assetGroupId)
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                asset_guid = System.Web.HttpUtility.UrlEncode(asset_guid);
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    var assetGroupIdParam = "";
                    // The group filter goes into a query string only when a group id is given,
                    // e.g. "/api/asset/read/{guid}?group_id=7".
                    if (assetGroupId.IsNotEmpty())
                        assetGroupIdParam = "?group_id=" + assetGroupId;
                    response = http.Get(_Url($"/api/asset/read/{asset_guid}" + assetGroupIdParam)).ToString(FileLog);
                    if (response == "false") return Error("Asset not found");
                    if (response == "null") return Error("Asset not found");
                    if (response == "[]") return Error("Asset not found");
                    var asset = Newtonsoft.Json.JsonConvert.DeserializeObject<AssetItem>(response);
                    if (asset == null) return Error("Asset not found");
                    if (asset.IsError) return Error(asset.error);
                    asset.RawData = response;
                    return PSResult.Success(asset);
                }
            }
            catch (Exception ex)
            {
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Creates a text asset (type 2), optionally attached to a group and to a robot; the server
        /// may answer "[]" for success without a body or with the created asset.
        /// </summary>
        public PSResult CreateAssetText(string name, string text, string description, string group_id, string robotid)
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    http.AddParam("name", name);
                    // Text assets send type 2, while CreateAssetAuth sends type 1 for
                    // login/password assets.
                    http.AddParam("type", 2);
                    http.AddParam("text", text);

                    if (description.IsNotEmpty()) http.AddParam("description", description);
                    if (group_id.IsNotEmpty()) http.AddParam("group_id", group_id);
                    // RobotType and RobotId are sent together, and only when a robot id is given.
                    if (robotid.IsNotEmpty())
                    {
                        http.AddParam("RobotType", 1);
                        http.AddParam("RobotId", robotid);
                    }

                    response = http.Post(_Url($"/api/asset/create")).ToString(FileLog);
                    // "[]" is read as success with no payload; any other body must parse as an
                    // AssetItem, and then it is returned as the result.
                    if (response == "[]") return PSResult.Success();

                    var msg = Newtonsoft.Json.JsonConvert.DeserializeObject<AssetItem>(response);
                    if (msg == null) return Error("Error update asset");
                    if (msg.IsError) return Error(msg.error);
                    return PSResult.Success(msg);
                }
            }
            catch (Exception ex)
            {
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }

        /// <summary>
        /// PUTs a new text for the asset with the given guid; the reply is parsed only for its
        /// error field.
        /// </summary>
        public PSResult UpdateAssetText(string asset_guid, string text)
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    http.AddParam("guid", asset_guid);
                    http.AddParam("text", text);

                    response = http.Put(_Url($"/api/asset/update")).ToString(FileLog);
                    if (response == "[]") return PSResult.Success();

                    // ErrorItem is used because only the error field is checked; any body without
                    // an error counts as success.
                    var msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorItem>(response);
                    if (msg == null) return Error("Error update asset");
                    if (msg.IsError) return Error(msg.error);
                    return PSResult.Success();
                }
            }
            catch (Exception ex)
            {
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Creates a login/password asset (type 1); the login travels in the "text" field, matching
        /// how AssetItem.login reads it back.
        /// </summary>
        public PSResult CreateAssetAuth(string name, string login, string password, string description, string group_id, string robotid)
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    http.AddParam("name", name);
                    http.AddParam("type", 1);
                    http.AddParam("text", login);
                    http.AddParam("password", password);
                    // The expiration is set one year and three hours after the current local time
                    // and sent as the value from ClassSystem.ToUnixTime.
                    http.AddParam("password_expiration", ClassSystem.ToUnixTime(DateTime.Now.AddYears(1).AddHours(3)));

                    if (description.IsNotEmpty()) http.AddParam("description", description);
                    if (group_id.IsNotEmpty()) http.AddParam("group_id", group_id);
                    if (robotid.IsNotEmpty())
                    {
                        http.AddParam("RobotType", 1);
                        http.AddParam("RobotId", robotid);
                    }

                    response = http.Post(_Url($"/api/asset/create")).ToString(FileLog);
                    if (response == "[]") return PSResult.Success();

                    var msg = Newtonsoft.Json.JsonConvert.DeserializeObject<AssetItem>(response);
                    if (msg == null) return Error("FError update asset auth");
                    if (msg.IsError) return Error(msg.error);
                    return PSResult.Success(msg);
                }
            }
            catch (Exception ex)
            {
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Without an explicit expiration, the four-argument overload sets one year ahead of now,
        /// the same default CreateAssetAuth uses.
        /// </summary>
        public PSResult UpdateAssetAuth(string asset_guid, string login, string password)
        {
            return UpdateAssetAuth(asset_guid, login, password, null);
        }

        public PSResult UpdateAssetAuth(string asset_guid, string login, string password, DateTime? passwordExpiration)
        {
            if (!IsInitialized)
                return Error("Orchestrator is not initialized!");

            var response = "";
            try
            {
                using (var http = new Rest.HttpRequest())
                {
                    http.ConnectTimeout = Timeout * 1000;
                    http.ReadWriteTimeout = Timeout * 1000;
                    http.Authorization = AuthorizationBasic;
                    http.ClientCertificate = ClassSystem.FindCertificate(DiagramDesigner.Infrastructure.Settings.Instance.CertificateThumbprint);
                    http.AddParam("guid", asset_guid);
                    http.AddParam("text", login);
                    http.AddParam("password", password);
                    // Three hours are added to a caller-supplied expiration as well, so both
                    // branches shift the time the same way before ClassSystem.ToUnixTime.
                    if (passwordExpiration != null)
                        http.AddParam("password_expiration", ClassSystem.ToUnixTime(passwordExpiration.Value.AddHours(3)));
                    else
                        http.AddParam("password_expiration", ClassSystem.ToUnixTime(DateTime.Now.AddYears(1).AddHours(3)));

                    response = http.Put(_Url($"/api/asset/update")).ToString(FileLog);
                    if (response == "[]") return PSResult.Success();

                    var msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorItem>(response);
                    if (msg == null) return Error("FError update asset auth");
                    if (msg.IsError) return Error(msg.error);
                    return PSResult.Success();
                }
            }
            catch (Exception ex)
            {
                if (Paths.IsLorrotixTest)
                    return Error(ex.Message + " : " + response);
                return Error(ex.Message ?? "");
            }
        }


        /// <summary>
        /// JSON shape of a robot record from GetRobot; date-like fields are kept as raw strings
        /// under json-prefixed names.
        /// </summary>
        [Serializable]
        public class RobotItem
        {
            [JsonProperty("id")]
            public string id { get; set;} = "";

            [JsonProperty("guid")]
            public string guid { get; set;} = "";

            [JsonProperty("name")]
            public string name { get; set;} = "";

            [JsonProperty("machine")]
            public string machine { get; set;} = "";

            [JsonProperty("status")]
            public int status { get; set;} = 0;

            [JsonProperty("ip")]
            public string ip { get; set;} = "";

            [JsonProperty("mac")]
            public string mac { get; set;} = "";

            [JsonProperty("description")]
            public string description { get; set;} = "";

            /// <summary>
            /// The license expiration stays the raw JSON string; nothing here converts it to a
            /// date.
            /// </summary>
            [JsonProperty("licenseexpiration")]
            public string jsonlicenseexpiration { get; set;} = "";

            [JsonProperty("licensestring")]
            public string licensestring { get; set;} = "";

            [JsonProperty("createdat")]
            public string jsoncreatedat { get; set;} = "";

            [JsonProperty("updatedat")]
            public string jsonupdatedat { get; set;} = "";

            [JsonProperty("lastheartbeatat")]
            public string jsonlastheartbeatat { get; set;} = "";

            [JsonProperty("error")]
            public string error { get; set;} = "";

            [JsonIgnore]
            public bool IsError { get { return error.IsNotEmpty(); } }

            public void Initialize()
            {
                try
                {

                }
                catch { }
            }

            /// <summary>
            /// Formats as "guid : name : description : status", e.g. "abc : Robot1 : main : 1".
            /// </summary>
            public override string ToString()
            {
                return $"{guid} : {name} : {description} : {status}";
            }

            /// <summary>
            /// Not mapped with JsonProperty; GetRobot fills it with the raw response body before
            /// calling Initialize.
            /// </summary>
            public string RawData = null;
        }
    }
}
