using System;
using System.Windows;

namespace EmotionPlayer
{
    /// <summary>
    /// What Player needs of a media engine.
    /// </summary>
    public interface IPlayer
    {
        event EventHandler MediaOpened;
        event EventHandler MediaEnded;
        event EventHandler<Exception> MediaFailed;

        Uri Source { get; }
        TimeSpan Position { get; set; }
        /// <summary>
        /// Its TimeSpan throws InvalidOperationException until the length is known.
        /// </summary>
        Duration NaturalDuration { get; }
        double Volume { get; set; }
        bool IsMuted { get; set; }

        void Open(Uri source);
        void Close();
        void Play();
        void Pause();
        void Stop();
    }
}
