using System;
using System.Threading;
using DiagramDesigner.Infrastructure;
using DiagramDesigner.Models;

namespace DiagramDesigner
{
    /// <summary>
    /// Reminds the user of a robot left paused: while the run mode stays Paused, a sound plays
    /// every PlaySoundPauseTime seconds (0 turns it off). Any other mode stops it.
    /// </summary>
    public class ClassPlaySoundPause
    {
        private Timer timer = null;
        private readonly object sync = new object();

        public void Initialize()
        {
            lock (sync)
            {
                if (timer == null) timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
            }
        }

        public void SetCurrentRunMode(CurrentRunMode currentRunMode)
        {
            lock (sync)
            {
                if (timer == null) return;
                int seconds = Settings.Instance.PlaySoundPauseTime;
                if (currentRunMode == CurrentRunMode.CR_PAUSED && seconds > 0)
                {
                    var period = TimeSpan.FromSeconds(seconds);
                    timer.Change(period, period);
                }
                else
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        private void OnTimer(object state)
        {
            try
            {
                System.Media.SystemSounds.Exclamation.Play();
            }
            catch { }
        }
    }
}
