/*
 * Keeps named project settings in two stores. One is a JSON file, settingsproject.json, in the
 * robot settings folder, with passwords passed through ClassSystem.Crypt. The other is a set of
 * assets on the orchestrator, inside an asset group named after the Windows user. Load and Save
 * build the setting list from a key string and, unless OnlyLocal, set up the orchestrator; Load
 * then reads the file and lets remote assets override it. Save applies the caller's values,
 * rewrites the file and then creates or updates the assets. LoadSetting and SaveSetting reset the
 * list and orchestrator so they work on one setting.
 */
using System;
using System.Linq;
using System.Windows.Interop;
using DiagramDesigner.ViewModels;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text;
using DiagramDesigner.Services;

namespace DiagramDesigner
{
    public class ClassSettingsProject
    {
        #region Variables
        /// <summary>
        /// Created once per instance by InitializeOrchestrator and kept even when its setup failed
        /// part way. LoadSetting and SaveSetting clear it to force a new setup.
        /// </summary>
        private ClassOrchestrator Orchestrator = null;
        /// <summary>
        /// Null until InitializeSettings runs; once built it is reused, so a later Load or Save
        /// with different keys still works on the first list.
        /// </summary>
        private List<SettingItem> Settings = null;
        /// <summary>
        /// Id of the robot found for Orchestrator.RobotGuid; it is passed along whenever a new
        /// asset is created.
        /// </summary>
        private string RobotId = null;
        private string UserName = null;
        #endregion

        #region Functions
        /// <summary>
        /// Builds one SettingItem per entry returned by PropertiesObject.GetSettings and copies
        /// only the name and type. Values come later from the file, the orchestrator or the caller.
        /// </summary>
        private void InitializeSettings(string SettingsKeys)
        {
            if (Settings != null)
                return;

            this.UserName = Environment.UserName;
            this.Settings = new List<SettingItem>();
            var list = DiagramDesigner.ViewModels.PropertiesObject.GetSettings(SettingsKeys);
            foreach (var obj in list)
            {
                this.Settings.Add(new SettingItem()
                {
                    Name = obj.Name,
                    Type = obj.Type,
                });
            }
        }
        private void InitializeOrchestrator(int Timeout)
        {
            try
            {
                if (Orchestrator != null)
                    return;

                // The orchestrator is stored before Initialize runs. If any later step fails, the
                // same object stays in place and later calls skip setup.
                Orchestrator = new ClassOrchestrator();
                Orchestrator.Timeout = Timeout;
                
                var result = Orchestrator.Initialize();
                // Any return before the first naming loop leaves every AssetName empty, which
                // makes LoadRemoteSettings and SaveRemoteSettings skip every item.
                if (result.IsError)
                {
                    return;
                }

                result = Orchestrator.RemoveTask("00000000-0000-0000-0000-000000000000");
                if (result.IsError)
                {
                    Orchestrator.WriteLog("SettingsProject. Error remove task 00000000-0000-0000-0000-000000000000 => " + result.ErrorMessage);
                    return;
                }

                result = Orchestrator.GetRobot(Orchestrator.RobotGuid);
                if (result.IsError)
                {
                    Orchestrator.WriteLog("SettingsProject. Error get robot " + Orchestrator.RobotGuid + " => " + result.ErrorMessage);
                    return;
                }
                var robot = (ClassOrchestrator.RobotItem)result.RawResult;
                this.RobotId = robot?.id ?? "";

                if (this.RobotId.IsEmpty())
                {
                    Orchestrator.WriteLog("SettingsProject. Error RobotId is null");
                    return;
                }

                // Provisional naming gives each asset the name UserName_Name with no group. For
                // example, user "operator" and setting "Url" give "operator_Url". If a later step
                // fails, items keep these names and LoadRemoteSettings looks them up without a
                // group.
                foreach (var item in this.Settings)
                {
                    item.AssetName = this.UserName + "_" + item.Name;
                    item.AssetGroupId = "";
                }

                result = Orchestrator.GetAllAssetGroup();
                if (result.IsError)
                {
                    Orchestrator.WriteLog("SettingsProject. Error get all asset group => " + result.ErrorMessage);
                    return;
                }
                // Picks the first asset group whose name equals the user name exactly. When there
                // is none, one is created; if creation fails or returns nothing, setup stops with
                // the provisional names.
                ClassOrchestrator.AssetGroupItem user_asset_group = null;
                var results_all = (ClassOrchestrator.AssetGroupItem[])result.RawResult;
                if (results_all != null)
                {
                    foreach (var item in results_all)
                    {
                        if (item.name == this.UserName)
                        {
                            user_asset_group = item;
                            break;
                        }
                    }
                }
                if (user_asset_group == null)
                {
                    result = Orchestrator.CreateAssetGroup(this.UserName, "A group for storing Assets with project settings for this user");
                    if (result.IsError)
                    {
                        Orchestrator.WriteLog("SettingsProject. Error create asset group " + this.UserName + " => " + result.ErrorMessage);
                        return;
                    }
                    var new_asset_group = (ClassOrchestrator.AssetGroupItem)result.RawResult;
                    if (new_asset_group != null)
                    {
                        user_asset_group = new_asset_group;
                    }
                }

                if (user_asset_group == null)
                {
                    Orchestrator.WriteLog("SettingsProject. Error UserAssetGroup is null");
                    return;
                }

                // Final naming keeps the plain setting name inside the user's own group, so the
                // same setting name can exist once for each user.
                foreach (var item in this.Settings)
                {
                    item.AssetName = item.Name ?? "";
                    item.AssetGroupId = user_asset_group.id;
                }
            }
            catch { }
        }
        /// <summary>
        /// Загрузка параметров из  Asset
        /// </summary>
        public PSResult Load(string SettingsKeys, bool OnlyLocal, int Timeout)
        {
            // Local values load first and remote ones second, so an asset found on the
            // orchestrator overrides the file for Text and Credentials items. Neither step reports
            // errors, so Success only means the dictionary was built.
            try
            {
                if (SettingsKeys.IsEmpty())
                    return PSResult.Error("The settings constants in the project properties are not set.");

                InitializeSettings(SettingsKeys);
                if (false == OnlyLocal)
                {
                    InitializeOrchestrator(Timeout);
                }
                LoadLocalSettings();
                if (false == OnlyLocal)
                {
                    LoadRemoteSettings();
                }

                // Text items map to their Text string and Credentials items to a new
                // CredentialsItem. If two items share a name, the dictionary keeps the last one's
                // value.
                var dictionary = new Dictionary<string, object>();
                foreach(var item in Settings)
                {
                    dictionary[item.Name] = item.GetValue();
                }
                var result = PSResult.Success();
                result.RawResult = dictionary;
                return result;
            }
            catch(Exception ex)
            {
                return PSResult.Error(ex);
            }
        }
        private void LoadRemoteSettings()
        {
            try
            {
                // Each item runs in its own try, so a failing lookup or deserialization skips only
                // that item.
                foreach (var item in Settings)
                {
                    try
                    {
                        var assetname = item.AssetName;
                        var assetgroupid = item.AssetGroupId;
                        if (assetname.IsEmpty())
                        {
                            continue;
                        }

                        ClassOrchestrator.AssetItem asset = null;
                        // An empty group id means setup stopped after provisional naming, so
                        // AssetName already holds UserName_Name and is looked up without a group.
                        if (assetgroupid.IsEmpty())
                        {
                            var result = Orchestrator.GetAsset(assetname);
                            // A payload that does not deserialize to an AssetItem gives null
                            // through "as" and counts as not found.
                            if (false == result.IsError)
                                asset = Serializer.Binary.Deserialize(result.Result) as ClassOrchestrator.AssetItem;
                        }
                        else
                        {
                            // With a group, the plain name is looked up in the user's group first.
                            // If that finds nothing, the provisional UserName_Name asset outside
                            // any group is tried.
                            var result = Orchestrator.GetAsset(assetname, assetgroupid);
                            if (false == result.IsError)
                                asset = Serializer.Binary.Deserialize(result.Result) as ClassOrchestrator.AssetItem;
                            if (asset == null)
                            {
                                result = Orchestrator.GetAsset(this.UserName + "_" + assetname);
                                if (false == result.IsError)
                                    asset = Serializer.Binary.Deserialize(result.Result) as ClassOrchestrator.AssetItem;
                            }
                        }
                        if (asset == null)
                        {
                            continue;
                        }

                        // The asset guid is kept so SaveRemoteSettings later updates this asset
                        // instead of creating another. Items whose type is neither Text nor
                        // Credentials take nothing from the asset.
                        if (item.IsText)
                        {
                            item.AssetGuid = asset.guid;
                            item.Text = asset.text;
                        }
                        if (item.IsCredentials)
                        {
                            item.AssetGuid = asset.guid;
                            item.Login = asset.login;
                            item.Password = asset.password;
                            item.PasswordExpiration = asset.PasswordExpiration;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        private void LoadLocalSettings()
        {
            try
            {
                // Each stored entry is copied into the first setting with the same name through
                // SetDecrypt, which also replaces that setting's Type with the stored one. Stored
                // entries with no matching setting are ignored. A missing or unreadable file gives
                // an empty list and changes nothing.
                var local_list = this.ReadCurrentLocalSettings();
                foreach (var local_item in local_list)
                {
                    foreach (var item in Settings)
                    {
                        if (item.Name == local_item.Name)
                        {
                            item.SetDecrypt(local_item);
                            break;
                        }
                    }
                }
            }
            catch { }
        }
        public List<SettingItem> ReadCurrentLocalSettings()
        {
            var list = new List<SettingItem>();
            try
            {
                // A missing file, invalid JSON or a read error all give an empty list rather than
                // an exception.
                var filepath = Path.Combine(MainHelpers.Paths.PathSettingRobot, "settingsproject.json");
                if (File.Exists(filepath))
                {
                    var json = File.ReadAllText(filepath, Encoding.UTF8);
                    var array = JsonConvert.DeserializeObject<SettingItem[]>(json);
                    list.AddRange(array);
                }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// Сохранение параметров в Asset
        /// </summary>
        public PSResult Save(object ProjectSettings, string SettingsKeys, bool OnlyLocal, int Timeout)
        {
            try
            {
                if (SettingsKeys.IsEmpty())
                    return PSResult.Error("The settings constants in the project properties are not set.");

                InitializeSettings(SettingsKeys);

                if (false == OnlyLocal)
                {
                    InitializeOrchestrator(Timeout);
                }

                // ProjectSettings is enumerated dynamically, so its elements must expose Key and
                // Value, as dictionary entries do. An element without them, or one whose SetValue
                // throws, is skipped. Every setting with a matching name gets the value, since the
                // inner loop does not break.
                foreach(var item0 in (dynamic)ProjectSettings)
                {
                    try
                    {
                        string key = $"{item0.Key}";
                        foreach (var item in Settings)
                        {
                            if (item.Name == key)
                            {
                                item.SetValue(item0.Value);
                            }
                        }
                    }
                    catch { }
                }

                // The file is written before the orchestrator, so local values are kept even when
                // the remote save fails. Neither step reports failure to the caller.
                SaveLocalSettings();
                if (false == OnlyLocal)
                {
                    SaveRemoteSettings();
                }

                return PSResult.Success();
            }
            catch (Exception ex)
            {
                return PSResult.Error(ex);
            }
        }
        private void SaveLocalSettings()
        {
            try
            {
                // Merges into the existing file. Entries for current settings are replaced, new
                // ones are appended, and entries for settings not in the list survive the rewrite.
                // Passwords go through SetCrypt, and the JsonIgnore asset fields are not written.
                var local_list = this.ReadCurrentLocalSettings();
                foreach (var item in Settings)
                {
                    bool found = false;
                    foreach (var local_item in local_list)
                    {
                        if (local_item.Name == item.Name)
                        {
                            local_item.SetCrypt(item);
                            found = true;
                            break;
                        }
                    }
                    if (false == found)
                    {
                        var local_item = new SettingItem();
                        local_item.SetCrypt(item);
                        local_list.Add(local_item);
                    }
                }
                var filepath = Path.Combine(MainHelpers.Paths.PathSettingRobot, "settingsproject.json");
                // The whole file is rewritten in one call, and a write error is swallowed without
                // reaching the caller.
                var json = JsonConvert.SerializeObject(local_list.ToArray());
                File.WriteAllText(filepath, json, Encoding.UTF8);
            }
            catch { }
        }
        private void SaveRemoteSettings()
        {
            try
            {
                // An asset is created only when AssetGuid is empty. It stays empty unless
                // LoadRemoteSettings or an earlier create on this instance filled it. A successful
                // create stores the new guid so the next save updates instead. Update results are
                // not checked.
                foreach (var item in Settings)
                {
                    try
                    {
                        var assetname = item.AssetName;
                        if (assetname.IsEmpty())
                        {
                            continue;
                        }

                        if (item.IsText)
                        {
                            if (item.AssetGuid.IsEmpty())
                            {
                                // New assets go into the user's group, are linked to RobotId and
                                // carry a description naming the user.
                                var result = Orchestrator.CreateAssetText(item.AssetName, item.Text, "A parameter from the project settings for the user '" + UserName + "'", item.AssetGroupId, this.RobotId);
                                if (false == result.IsError)
                                {
                                    var asset = Serializer.Binary.Deserialize(result.Result) as ClassOrchestrator.AssetItem;
                                    item.AssetGuid = asset?.guid ?? "";
                                }
                            }
                            else
                            {
                                Orchestrator.UpdateAssetText(item.AssetGuid, item.Text);
                            }
                        }
                        if (item.IsCredentials)
                        {
                            if (item.AssetGuid.IsEmpty())
                            {
                                var result = Orchestrator.CreateAssetAuth(item.AssetName, item.Login, item.Password, "A parameter from the project settings for the user '" + UserName + "'", item.AssetGroupId, this.RobotId);
                                if (false == result.IsError)
                                {
                                    var asset = Serializer.Binary.Deserialize(result.Result) as ClassOrchestrator.AssetItem;
                                    item.AssetGuid = asset?.guid ?? "";
                                }
                            }
                            else
                            {
                                Orchestrator.UpdateAssetAuth(item.AssetGuid, item.Login, item.Password);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Загрузка параметра
        /// </summary>
        public SettingItem LoadSetting(string name, string type)
        {
            try
            {
                // Both fields are cleared so the list holds just this setting and the orchestrator
                // is set up again with a timeout of 300. This replaces whatever an earlier Load or
                // Save left. The name and type are joined with "|||" into the key string passed to
                // GetSettings.
                Settings = null;
                Orchestrator = null;

                InitializeSettings(name + "|||" + type);
                InitializeOrchestrator(300);
                LoadLocalSettings();
                LoadRemoteSettings();
                foreach (var item in Settings)
                {
                    if (item.Name == name)
                    {
                        return item;
                    }
                }
                // Null when GetSettings produced no setting with this name or when any step threw.
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Сохранение параметра
        /// </summary>
        public void SaveSetting(SettingItem mainSettingItem)
        {
            try
            {
                // Current local and remote values load first so the item gets its AssetGuid. Only
                // Text, Login and Password are then taken from the argument before both stores are
                // written. The argument's Type and PasswordExpiration are not copied.
                Settings = null;
                Orchestrator = null;

                InitializeSettings(mainSettingItem.Name + "|||" + mainSettingItem.Type);
                InitializeOrchestrator(300);
                LoadLocalSettings();
                LoadRemoteSettings();
                foreach (var item in Settings)
                {
                    if (item.Name == mainSettingItem.Name)
                    {
                        item.Text = mainSettingItem.Text;
                        item.Login = mainSettingItem.Login;
                        item.Password = mainSettingItem.Password;
                        break;
                    }
                }
                SaveLocalSettings();
                SaveRemoteSettings();
            }
            catch { }
        }
        #endregion

        #region Structs
        /// <summary>
        /// One setting as stored in the JSON file and exchanged with callers. Only Name, Type,
        /// Text, Login and Password are serialized; the asset fields and PasswordExpiration exist
        /// only in memory.
        /// </summary>
        public class SettingItem
        {
            [JsonProperty("Name")]
            public string Name { get; set; } = "";
            [JsonProperty("Type")]
            public string Type { get; set; } = "";
            [JsonProperty("Text")]
            public string Text { get; set; } = "";
            [JsonProperty("Login")]
            public string Login { get; set; } = "";
            [JsonProperty("Password")]
            public string Password { get; set; } = "";
            [JsonIgnore]
            public DateTime PasswordExpiration { get; set; } = DateTime.MinValue;
            [JsonIgnore]
            public string AssetGuid { get; set; } = "";
            [JsonIgnore]
            public string AssetName { get; set; } = "";
            [JsonIgnore]
            public string AssetGroupId { get; set; } = "";
            /// <summary>
            /// An empty Type counts as Text. The comparisons are exact and case-sensitive, so any
            /// other type string is neither Text nor Credentials.
            /// </summary>
            [JsonIgnore]
            public bool IsText { get => this.Type.IsEmpty() || this.Type == "Text"; }
            [JsonIgnore]
            public bool IsCredentials { get => this.Type == "Credentials"; }

            internal object GetValue()
            {
                if (IsCredentials)
                    return new CredentialsItem()
                    {
                        Login = this.Login,
                        Password = this.Password,
                        PasswordExpiration = this.PasswordExpiration,
                    };
                return this.Text;
            }
            /// <summary>
            /// A Credentials item takes login and password only from a CredentialsItem, leaving
            /// PasswordExpiration alone. Any other value, even one given to a Credentials item, is
            /// formatted into Text, and null becomes an empty string.
            /// </summary>
            internal void SetValue(object obj)
            {
                if (IsCredentials && obj is CredentialsItem credentials)
                {
                    this.Login = credentials.Login;
                    this.Password = credentials.Password;
                }
                else
                {
                    this.Text = $"{obj}";
                }
            }
            /// <summary>
            /// Copies every serialized field and passes the password through ClassSystem.Crypt; an
            /// empty password is copied as is. SetDecrypt below mirrors this with
            /// ClassSystem.Decrypt when the file is read back.
            /// </summary>
            internal void SetCrypt(SettingItem mainitem)
            {
                this.Name = mainitem.Name;
                this.Type = mainitem.Type;
                this.Text = mainitem.Text;
                this.Login = mainitem.Login;
                this.Password = mainitem.Password.IsEmpty() ? mainitem.Password : ClassSystem.Crypt(mainitem.Password);
            }
            internal void SetDecrypt(SettingItem mainitem)
            {
                this.Name = mainitem.Name;
                this.Type = mainitem.Type;
                this.Text = mainitem.Text;
                this.Login = mainitem.Login;
                this.Password = mainitem.Password.IsEmpty() ? mainitem.Password : ClassSystem.Decrypt(mainitem.Password);
            }
        }
        #endregion
    }

    /// <summary>
    /// Value shape that Load returns for Credentials settings and Save accepts. PasswordExpiration
    /// is filled only from a remote asset and is ignored on save.
    /// </summary>
    [Serializable]
    public class CredentialsItem
    {
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        public DateTime PasswordExpiration { get; set; } = DateTime.MinValue;
    }
}
