/*
 * Stand-in for Unity's video module (UnityEngine.Video), which can't be had here: a VideoPlayer
 * that decodes and draws nothing. Prepare checks that the file behind the URL exists, counts its
 * audio tracks and raises prepareCompleted, or raises errorReceived when the file is missing; Play
 * and Pause set isPlaying; the audio source set for each track can be read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        private readonly Dictionary<ushort, AudioSource> targetAudioSources = new Dictionary<ushort, AudioSource>();

        public event EventHandler prepareCompleted;

        public event ErrorEventHandler errorReceived;

        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; }
        public ushort audioTrackCount { get; private set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => targetAudioSources[trackIndex] = source;

        public AudioSource GetTargetAudioSource(ushort trackIndex) => targetAudioSources.TryGetValue(trackIndex, out AudioSource s) ? s : null;

        public void EnableAudioTrack(ushort trackIndex, bool enabled)
        {
        }

        public void SetDirectAudioMute(ushort trackIndex, bool mute)
        {
        }

        public void SetDirectAudioVolume(ushort trackIndex, float volume)
        {
        }

        public void Prepare()
        {
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : url;
            if (!File.Exists(path))
            {
                errorReceived?.Invoke(this, "Cannot read file " + url);
                return;
            }

            audioTrackCount = CountAudioTracks(File.ReadAllBytes(path));
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }

        public void Play() => isPlaying = isPrepared;

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
        }

        /// <summary>
        /// An MP4 file has one handler box ("hdlr") per track; an audio track's handler type, eight
        /// bytes after the box type, is "soun".
        /// </summary>
        private static ushort CountAudioTracks(byte[] data)
        {
            ushort count = 0;
            for (int i = 0; i + 16 <= data.Length; i++)
            {
                if (Encoding.ASCII.GetString(data, i, 4) == "hdlr" && Encoding.ASCII.GetString(data, i + 12, 4) == "soun")
                    count++;
            }

            return count;
        }
    }

    public enum VideoSource
    {
        Url
    }

    public enum VideoRenderMode
    {
        RenderTexture
    }

    public enum VideoAudioOutputMode
    {
        AudioSource,
        Direct
    }

    public enum VideoAspectRatio
    {
        NoScaling,
        FitVertically,
        FitHorizontally,
        FitInside,
        Stretch
    }
}
