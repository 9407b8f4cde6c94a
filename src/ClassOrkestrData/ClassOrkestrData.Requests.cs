using System;
using DiagramDesigner;
using Newtonsoft.Json;

public static partial class ClassOrkestrData
{
    public partial class PackageVersionItem
    {
        /// <summary>
        /// Reads this version's file from the server into ProcessFile; the error text, or ""
        /// when it came.
        /// </summary>
        public string LoadProcessFile()
        {
            try
            {
                using (var request = new OrkestHttpRequest())
                {
                    if (request.IsError)
                        return request.ErrorMessage;

                    string jsonString = request.Get(request.Server + "/api/processVersion/read/" + GUID).ToString();
                    var version = JsonConvert.DeserializeObject<ProcessVersionItem>(jsonString);
                    ProcessFile = version?.ProcessFile;
                    return string.IsNullOrEmpty(ProcessFile) ? "ERROR:" + Languages.Properties.Resources.FileNotFound + " " + Name : "";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
