using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// The processes and block packages of the orchestration server as its JSON gives them
/// (GET /api/process/read, GET /api/processVersion/read/{guid}), and the processes read last,
/// kept for the publish window. Packages are processes of process_type 1.
/// </summary>
public static partial class ClassOrkestrData
{
    public static List<ProcessItem> Processes = new List<ProcessItem>();

    public enum PackageItemStatusEnum
    {
        /// <summary>Not installed.</summary>
        None,
        /// <summary>The installed version is the current one.</summary>
        Installed,
        /// <summary>Another version than the current one is installed.</summary>
        OutVersion,
    }

    /// <summary>
    /// What processes and their versions both carry.
    /// </summary>
    public class OrkestrItem
    {
        [JsonProperty("id")] public string id { get; set; } = "";
        [JsonProperty("guid")] public string GUID { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
    }

    /// <summary>
    /// A process and the versions read for it; the current (production) version is the one whose
    /// id is CurrentVersion_Id.
    /// </summary>
    public class ProcessItemBase<TVersion> : OrkestrItem where TVersion : ProcessVersionItem
    {
        [JsonProperty("process_type")] public string ProcessType { get; set; } = "";
        [JsonProperty("production_version_id")] public string CurrentVersion_Id { get; set; } = "";

        [JsonIgnore] public List<TVersion> Versions { get; } = new List<TVersion>();
        [JsonIgnore] public TVersion CurrentVersion { get; set; }

        /// <summary>
        /// Ties the versions read to this process and finds the current one among them.
        /// </summary>
        public void InitalizeVersions()
        {
            foreach (var version in Versions)
                version.Process = this;
            CurrentVersion = Versions.FirstOrDefault(v => v.id == CurrentVersion_Id);
        }
    }

    public class ProcessItem : ProcessItemBase<ProcessVersionItem>
    {
    }

    /// <summary>
    /// A block package. LocalVersion is the version installed here (null while none is); the
    /// status follows from it and the current version.
    /// </summary>
    public class PackageItem : ProcessItemBase<PackageVersionItem>
    {
        [JsonIgnore] public PackageVersionItem LocalVersion { get; set; }
        [JsonIgnore] public PackageVersionItem RemoteVersion => CurrentVersion;

        [JsonIgnore]
        public PackageItemStatusEnum Status
        {
            get
            {
                if (LocalVersion == null)
                    return PackageItemStatusEnum.None;
                if (CurrentVersion == null || CurrentVersion.GUID == LocalVersion.GUID)
                    return PackageItemStatusEnum.Installed;
                return PackageItemStatusEnum.OutVersion;
            }
        }

        [JsonIgnore] public string TextStatus { get; set; } = "";
        [JsonIgnore] public string ToolTip { get; set; } = "";

        public string GetLocalVersionName() => LocalVersion?.Name ?? "";
        public string GetRemoteVersionName() => RemoteVersion?.Name ?? "";
    }

    /// <summary>
    /// One uploaded version. The version list may leave ProcessFile (the file, Base64) out; the
    /// read of the single version gives it.
    /// </summary>
    public class ProcessVersionItem : OrkestrItem
    {
        [JsonProperty("process_id")] public string ProcessId { get; set; } = "";
        [JsonProperty("ProcessFileName")] public string ProcessFileName { get; set; } = "";
        [JsonProperty("ProcessFile")] public string ProcessFile { get; set; }

        [JsonIgnore] public bool IsCurrentVersion { get; set; } = false;
        [JsonIgnore] public OrkestrItem Process { get; set; }

        public override string ToString() => Name;
    }

    public partial class PackageVersionItem : ProcessVersionItem
    {
        /// <summary>
        /// The name the package file is installed under: its uploaded file name, the same for
        /// every version of a package, or the version name as a .xaml file.
        /// </summary>
        public string GetNameForFile()
        {
            string name = string.IsNullOrEmpty(ProcessFileName) ? Name + ".xaml" : ProcessFileName;
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}
