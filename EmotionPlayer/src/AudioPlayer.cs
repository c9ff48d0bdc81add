/*
 * Adapts a WPF MediaPlayer to the IPlayer contract by handing each member straight to the one
 * private player it owns. Opening, playing, seeking and volume changes reach that player
 * unchanged, and its events reach IPlayer subscribers.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace EmotionPlayer
{
    /// <summary>
    /// IPlayer over WPF's MediaPlayer.
    /// </summary>
    public class AudioPlayer : IPlayer
    {
        private readonly MediaPlayer player = new MediaPlayer();

        public AudioPlayer()
        {
            // MediaFailed is raised again with this adapter as sender and only the failure's
            // exception, so listeners never see MediaPlayer's own event args.
            player.MediaFailed += (sender, e) => MediaFailed?.Invoke(this, e.ErrorException);
        }

        /// <summary>
        /// Handlers are attached to the inner player directly, so their sender is the MediaPlayer,
        /// not this adapter.
        /// </summary>
        public event EventHandler MediaOpened
        {
            add { player.MediaOpened += value; }
            remove { player.MediaOpened -= value; }
        }

        public event EventHandler MediaEnded
        {
            add { player.MediaEnded += value; }
            remove { player.MediaEnded -= value; }
        }

        public event EventHandler<Exception> MediaFailed;

        public Uri Source => player.Source;

        public TimeSpan Position
        {
            get => player.Position;
            set => player.Position = value;
        }

        /// <summary>
        /// Until a source has opened, this is Duration.Automatic, whose TimeSpan throws.
        /// </summary>
        public Duration NaturalDuration => player.NaturalDuration;

        public double Volume
        {
            get => player.Volume;
            set => player.Volume = value;
        }

        public bool IsMuted
        {
            get => player.IsMuted;
            set => player.IsMuted = value;
        }

        public void Open(Uri source) => player.Open(source);

        public void Close() => player.Close();

        public void Play() => player.Play();

        public void Pause() => player.Pause();

        public void Stop() => player.Stop();
    }
}
