using System;
using System.Diagnostics;

namespace DiagramDesigner
{
    /// <summary>
    /// Runs a published robot in picture-in-picture mode: the robot agent is started with the
    /// robot file and "-pip", and the process is kept so a second start can be refused while the
    /// first still runs.
    /// </summary>
    public class ClassPiPControl
    {
        private Process pipProcess = null;

        public bool CheckAlreadyRunning()
        {
            try
            {
                return pipProcess != null && !pipProcess.HasExited;
            }
            catch
            {
                return false;
            }
        }

        public void LaunchScript(string robotFile)
        {
            try
            {
                var startInfo = new ProcessStartInfo(MainHelpers.Paths.FileRobot, $"-pip \"{robotFile}\"") { UseShellExecute = true };
                pipProcess = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                App.MainModel.AddLogError(ex.Message);
            }
        }
    }
}
