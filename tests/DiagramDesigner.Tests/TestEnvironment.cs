using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The linked settings classes are process-wide statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiagramDesigner.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// The user's data folder (MainHelpers.Paths, under ApplicationData) is pointed at a new
        /// temporary folder before any test runs, so no test reads or writes the real one. The
        /// designer's settings file is written there as the user left it, before the program
        /// first reads it.
        /// </summary>
        public static string DataFolder { get; private set; }

        [ModuleInitializer]
        internal static void PointUserDataAtTempFolder()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "DiagramDesigner.Tests." + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataFolder);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(DataFolder, true);
            var designer = Directory.CreateDirectory(Path.Combine(DataFolder, "Sherpa RPA Data", "Settings", "Designer"));
            File.WriteAllText(Path.Combine(designer.FullName, "DesignerSetting.json"), "{ \"DiagramZoom\": 80, \"CertificateThumbprint\": \"AB12\" }");
        }
    }
}
