// Stand-in for Plugin.SimpleAudioPlayer: the phone has no speaker, so playing a sound prints the
// device event "sound FILE"; the playback ends a moment later.
using System;
using System.Threading.Tasks;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer : IDisposable
    {
        event EventHandler PlaybackEnded;
        bool Load(string fileName);
        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new SimpleAudioPlayer();

        class SimpleAudioPlayer : ISimpleAudioPlayer
        {
            string file;

            public event EventHandler PlaybackEnded;

            public bool Load(string fileName)
            {
                file = fileName;
                return !string.IsNullOrEmpty(fileName);
            }

            public void Play()
            {
                if (file == null) return;
                Console.WriteLine("sound " + file);
                Task.Delay(300).ContinueWith(_ => PlaybackEnded?.Invoke(this, EventArgs.Empty));
            }

            public void Dispose() => file = null;
        }
    }
}
