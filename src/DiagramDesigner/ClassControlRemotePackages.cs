using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static ClassOrkestrData;

namespace DiagramDesigner
{
    /// <summary>
    /// The block packages of the orchestration server (processes of process_type 1) beside the
    /// ones installed here. Between StartUpdate and StopUpdate a timer reloads them and raises
    /// DifferentVersion for each package whose installed version differs from the current one.
    /// </summary>
    public class ClassControlRemotePackages
    {
        const int UpdateInterval = 10 * 60 * 1000;

        public event EventHandler<PackageItem> DifferentVersion;

        /// <summary>
        /// Replaced as a whole when a load ends, so a reader never sees a half-filled list.
        /// </summary>
        public List<PackageItem> RemoteItems { get; private set; } = new List<PackageItem>();

        /// <summary>
        /// The error of the last load, or "".
        /// </summary>
        public string LastError { get; private set; } = "";

        /// <summary>
        /// False from StartForce until that update has loaded and compared the packages.
        /// </summary>
        public bool IsUpdated { get; private set; } = false;

        Timer UpdateTimer = null;
        readonly object UpdateLock = new object();

        /// <summary>
        /// Differences already reported, so that each is raised once.
        /// </summary>
        readonly HashSet<string> ReportedDifferences = new HashSet<string>();

        public void Initialize()
        {
            if (UpdateTimer != null) return;
            UpdateTimer = new Timer(state => Update(), null, 0, UpdateInterval);
        }

        public void StartUpdate()
        {
            UpdateTimer?.Change(UpdateInterval, UpdateInterval);
        }

        public void StopUpdate()
        {
            UpdateTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Updates now, whether the timer runs or not.
        /// </summary>
        public void StartForce()
        {
            IsUpdated = false;
            Task.Run(() => Update());
        }

        void Update()
        {
            try
            {
                lock (UpdateLock)
                {
                    Load();
                    CompareItems(true);
                }
            }
            catch { }
            finally
            {
                IsUpdated = true;
            }
        }

        public Task LoadItems()
        {
            return Task.Run(() =>
            {
                lock (UpdateLock)
                    Load();
            });
        }

        /// <summary>
        /// Reads the packages and their versions (GET /api/process/read,
        /// GET /api/processVersion/read/{guid}); a failure leaves the list empty and LastError set.
        /// </summary>
        void Load()
        {
            var items = new List<PackageItem>();
            try
            {
                LastError = "";
                using (var request = new OrkestHttpRequest())
                {
                    if (request.IsError)
                    {
                        LastError = request.ErrorMessage;
                        return;
                    }
                    string jsonString = request.Get(request.Server + "/api/process/read").ToString();
                    var packages = JsonConvert.DeserializeObject<PackageItem[]>(jsonString) ?? new PackageItem[0];
                    foreach (var package in packages.Where(p => p.ProcessType == "1"))
                    {
                        jsonString = request.Get(request.Server + "/api/processVersion/read/" + package.GUID).ToString();
                        var versions = JsonConvert.DeserializeObject<PackageVersionItem[]>(jsonString);
                        if (versions != null) package.Versions.AddRange(versions);
                        package.InitalizeVersions();
                        items.Add(package);
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            finally
            {
                RemoteItems = items;
            }
        }

        /// <summary>
        /// Sets each package's LocalVersion from the installed ones (the .json written beside each
        /// package file in the packages folder) and returns the packages whose installed version is
        /// not the current one, raising DifferentVersion for those not reported yet when asked.
        /// </summary>
        public List<PackageItem> CompareItems(bool raiseEvents = true)
        {
            var installed = new List<PackageVersionItem>();
            try
            {
                foreach (string file in Directory.GetFiles(MainHelpers.Paths.PathPackages, "*.json"))
                {
                    try
                    {
                        var version = JsonConvert.DeserializeObject<PackageVersionItem>(File.ReadAllText(file, Encoding.UTF8));
                        if (version != null) installed.Add(version);
                    }
                    catch { }
                }
            }
            catch { }

            var result = new List<PackageItem>();
            foreach (var item in RemoteItems)
            {
                item.LocalVersion = installed.FirstOrDefault(v => v.ProcessId == item.id);
                if (item.Status != PackageItemStatusEnum.OutVersion) continue;
                result.Add(item);

                string key = item.GUID + " " + item.LocalVersion.GUID + " " + item.RemoteVersion.GUID;
                if (raiseEvents && ReportedDifferences.Add(key))
                    DifferentVersion?.Invoke(this, item);
            }
            return result;
        }

        /// <summary>
        /// Installs the package's current version into the packages folder, with its .json beside
        /// it; errorMessage is "" when that worked.
        /// </summary>
        public void InstallPackage(PackageItem item, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                var version = item.CurrentVersion;
                if (version == null)
                {
                    errorMessage = Languages.Properties.Resources.FileNotFound + " " + item.Name;
                    return;
                }
                if (string.IsNullOrEmpty(version.ProcessFile))
                {
                    errorMessage = version.LoadProcessFile();
                    if (errorMessage.IsNotEmpty()) return;
                }

                string fileName = Path.Combine(MainHelpers.Paths.PathPackages, version.GetNameForFile());
                File.WriteAllBytes(fileName, Convert.FromBase64String(version.ProcessFile));

                // The .json holds the version without its file.
                version.ProcessFile = null;
                File.WriteAllText(Path.ChangeExtension(fileName, ".json"), JsonConvert.SerializeObject(version), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }
    }
}
