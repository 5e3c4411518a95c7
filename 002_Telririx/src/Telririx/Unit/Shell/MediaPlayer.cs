/*
 * Plays a test tune through a Windows Media Player control, optionally looping it by restarting
 * playback when it stops. It keeps a 0 to 100 volume, saved in the registry under Volume and
 * restored by the constructor.
 */
using System;
using WMPLib;
using System.IO;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class MediaPlayer : IMediaPlayer
    {
        private WindowsMediaPlayer wmPlayer;

        private int audioDeviceIndex;
        private string audioDeviceName = "Realtek HD Audio output";

        private bool loop = false;
        private int volume;

        /// <summary>
        /// Creates the player and gives it the volume saved in the registry.
        /// </summary>
        public MediaPlayer()
        {
            wmPlayer = new WindowsMediaPlayer();
            wmPlayer.PlayStateChange += new _WMPOCXEvents_PlayStateChangeEventHandler(wmPlayer_PlayStateChange);
            // Falls back to 50 when no volume has been saved.
            volume = Core.Instance.Registry.GetAppSetting("Volume", 50);
            wmPlayer.settings.volume = volume;
        }


        #region Event Handlers

        private void wmPlayer_PlayStateChange(int newState)
        {
            // StopAudio clears loop before stopping, so its own stop does not trigger a restart
            // here.
            if (newState == (int)WMPPlayState.wmppsStopped)
            {
                if (loop)
                {
                    wmPlayer.controls.play();
                }
            }
        }

        #endregion

        // There are 101 volume options. 0..100.
        public int GetVolume()
        {
            if (audioDeviceIndex<0)
                return 0;

            return volume;
        }

        // There are 101 volume options. 0..100.
        public void SetVolume(int volume)
        {
            // Out-of-range values are ignored: 120 leaves both the player and the saved setting
            // unchanged.
            if (volume < 0 || volume > 100)
                return;

            this.volume = volume;
            wmPlayer.settings.volume = volume;

            Core.Instance.Registry.SetAppSetting("Volume", this.volume);
        }

        public void PlayTestAudio(bool loop)
        {
            this.loop = loop;
            // The file is looked up under res/wav in the current working directory.
            wmPlayer.URL = Path.Combine(Environment.CurrentDirectory, "res", "wav", "test tune.wav");
            wmPlayer.controls.play();

            return;
        }


        public void StopAudio()
        {
            this.loop = false;
            wmPlayer.controls.stop();
        }


    }
}
