/*
 * Keeps a clipboard page number that can go past the item's four built-in pages, and plays video
 * pages into textures with their audio routed only to a muted AudioSource. ClipboardPageState
 * compares its own page counter with the raw page read from the clipboard item.
 * ClipboardPageVideoController reads that counter, or the raw page when no state is attached, to
 * decide which videos run or pause. Video slots are created on demand by EnsurePageVideos,
 * playback is rechecked at most every 0.15 seconds, and everything is released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
#pragma warning disable 618

namespace BrabeZo.TutorialClipboardPages
{
    public class ClipboardPageState : MonoBehaviour
    {
        /// <summary>
        /// Page actually shown, which may be above 4; zero or less counts as unset and is seeded
        /// from the raw page on the next sync.
        /// </summary>
        public int ExtendedCurrentPage = 1;
        /// <summary>
        /// Raw page seen on the previous sync, used to detect a native page turn; zero or less
        /// means no baseline yet.
        /// </summary>
        public int LastRawPage = 1;
        /// <summary>
        /// Realtime timestamp; syncs that respect suppression are skipped until it passes.
        /// </summary>
        public float SuppressRawSyncUntil = 0f;

        /// <summary>
        /// Example: Extended 3, LastRaw 3, raw now 4 gives Extended 4 and LastRaw 4. With Extended
        /// 6, a raw change is ignored and LastRaw is pinned to the configured raw slot.
        /// </summary>
        public void SyncFromRaw(object clipboardItem, bool respectSuppress)
        {
            if (respectSuppress && Time.realtimeSinceStartup < SuppressRawSyncUntil)
                return;

            int raw = Plugin.ReadCurrentClipboardPage(clipboardItem);
            // The item has only four native pages, so an out-of-range read is pulled back into
            // 1..4.
            raw = Mathf.Clamp(raw, 1, 4);

            // At least 1, so the clamp ranges below stay valid even if the page count reads as
            // zero.
            int max = Mathf.Max(1, Plugin.GetMaxPageNumber());

            if (ExtendedCurrentPage <= 0)
                ExtendedCurrentPage = Mathf.Clamp(raw, 1, max);

            // The first sync only records a baseline, so the initial raw value is not treated as a
            // page turn.
            if (LastRawPage <= 0)
            {
                LastRawPage = raw;
                return;
            }

            // A raw change moves the page only while on a native page, capped by the page count:
            // with max 2 and raw 3 the result is 2.
            if (ExtendedCurrentPage <= 4 && raw != LastRawPage)
            {
                ExtendedCurrentPage = Mathf.Clamp(raw, 1, Mathf.Min(4, max));
                LastRawPage = raw;
                return;
            }

            if (ExtendedCurrentPage > 4)
            {
                // While past page four, raw changes never pull the page back, because the
                // comparison value stays pinned to this slot.
                LastRawPage = Mathf.Clamp(Plugin.ExtendedCurrentRawSlot.Value, 1, 4);
                return;
            }

            // No change: just record the raw page for the next comparison.
            LastRawPage = raw;
        }
    }

    public class ClipboardPageVideoController : MonoBehaviour
    {
        /// <summary>
        /// Objects for one video page; all stay null if creation threw before the end of
        /// CreateVideoSlot.
        /// </summary>
        private class VideoSlot
        {
            public GameObject Host;
            public VideoPlayer VideoPlayer;
            public AudioSource MutedSink;
            public RenderTexture RenderTexture;
        }

        /// <summary>
        /// Read only when State is null.
        /// </summary>
        public object ClipboardItem;
        public ClipboardPageState State;

        /// <summary>
        /// Keyed by page number. A slot is never removed or rebuilt until destruction, so a failed
        /// slot is not retried.
        /// </summary>
        private readonly Dictionary<int, VideoSlot> slots = new Dictionary<int, VideoSlot>();
        private float nextVideoStateUpdate;

        /// <summary>
        /// Zeroing the threshold makes the next UpdatePlaybackState call run instead of waiting out
        /// its throttle.
        /// </summary>
        public void ForceRefreshSoon()
        {
            nextVideoStateUpdate = 0f;
        }

        /// <summary>
        /// Adds slots only for video pages that have none; calling it again is harmless, and a
        /// changed file path for an existing page is not picked up.
        /// </summary>
        public void EnsurePageVideos()
        {
            foreach (KeyValuePair<int, Plugin.PageMedia> kvp in Plugin.Pages)
            {
                if (kvp.Value == null)
                    continue;

                if (kvp.Value.MediaType != Plugin.PageMediaType.Video)
                    continue;

                if (!slots.ContainsKey(kvp.Key))
                    slots[kvp.Key] = CreateVideoSlot(kvp.Key, kvp.Value.FilePath);
            }
        }

        /// <summary>
        /// Returns null for non-video pages, pages without a slot yet, or slots whose creation
        /// failed.
        /// </summary>
        public RenderTexture GetRenderTextureForPage(int pageNumber)
        {
            VideoSlot slot;
            if (!slots.TryGetValue(pageNumber, out slot) || slot == null)
                return null;

            return slot.RenderTexture;
        }

        public void UpdatePlaybackState()
        {
            if (Time.realtimeSinceStartup < nextVideoStateUpdate)
                return;

            // Throttles the play and pause checks to one pass per 0.15 seconds of real time.
            nextVideoStateUpdate = Time.realtimeSinceStartup + 0.15f;

            int page = State != null ? State.ExtendedCurrentPage : Plugin.ReadCurrentClipboardPage(ClipboardItem);

            foreach (KeyValuePair<int, VideoSlot> kvp in slots)
            {
                VideoSlot slot = kvp.Value;
                if (slot == null || slot.VideoPlayer == null)
                    continue;

                bool isCurrentPage = kvp.Key == page;
                // Hidden videos pause unless the config keeps them running; the current page
                // always runs.
                bool shouldKeepRunning = Plugin.KeepHiddenMp4VisualsPlaying.Value || isCurrentPage;

                try
                {
                    // Important: no matter how visible / transparent / offscreen the page is,
                    // the only allowed sink is the muted AudioSource.
                    ForceVideoAudioIntoMutedSink(slot);

                    if (shouldKeepRunning)
                    {
                        if (!slot.VideoPlayer.isPlaying)
                            slot.VideoPlayer.Play();
                    }
                    else
                    {
                        if (slot.VideoPlayer.isPlaying)
                            slot.VideoPlayer.Pause();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Always returns a slot object; callers test its fields rather than the slot for null.
        /// </summary>
        private VideoSlot CreateVideoSlot(int pageNumber, string path)
        {
            VideoSlot slot = new VideoSlot();
            try
            {
                GameObject host = new GameObject(string.Format("TutorialClipboardPages_VideoPage{0}_VisualOnly", pageNumber));
                // Parenting with false keeps the local values set below rather than the world
                // pose.
                host.transform.SetParent(transform, false);
                host.transform.localPosition = Vector3.zero;
                host.transform.localRotation = Quaternion.identity;
                host.transform.localScale = Vector3.one;

                VideoPlayer video = host.AddComponent<VideoPlayer>();
                AudioSource mutedSink = host.AddComponent<AudioSource>();
                ConfigureMutedSink(mutedSink);

                // Example: a configured width of 8000 becomes 4096 and 10 becomes 64.
                int textureWidth = Mathf.Clamp(Plugin.VideoTextureWidth.Value, 64, 4096);
                int textureHeight = Mathf.Clamp(Plugin.VideoTextureHeight.Value, 64, 4096);

                // Depth 0 means no depth buffer; the texture only receives video frames.
                RenderTexture renderTexture = new RenderTexture(textureWidth, textureHeight, 0, RenderTextureFormat.ARGB32);
                renderTexture.name = string.Format("TutorialClipboardPages_page{0}_RT", pageNumber);
                renderTexture.wrapMode = TextureWrapMode.Clamp;
                renderTexture.filterMode = FilterMode.Bilinear;
                renderTexture.Create();

                video.source = VideoSource.Url;
                video.url = Plugin.ToVideoUrl(path);
                video.renderMode = VideoRenderMode.RenderTexture;
                video.targetTexture = renderTexture;
                video.isLooping = Plugin.LoopMp4Pages.Value;
                // Playback is started explicitly below and afterwards only by UpdatePlaybackState.
                video.playOnAwake = false;
                video.waitForFirstFrame = false;
                video.skipOnDrop = true;
                video.aspectRatio = Plugin.ParseVideoAspect(Plugin.VideoAspectMode.Value);

                // Force every available audio track to be controlled by the muted AudioSource.
                video.audioOutputMode = VideoAudioOutputMode.AudioSource;
                // The real track count is unknown before preparation, so 16 tracks are claimed up
                // front; each call has its own try so one refused track does not stop the rest.
                video.controlledAudioTrackCount = 16;
                for (ushort track = 0; track < 16; track++)
                {
                    try { video.SetTargetAudioSource(track, mutedSink); } catch { }
                    try { video.EnableAudioTrack(track, false); } catch { }
                    try { video.SetDirectAudioMute(track, true); } catch { }
                    try { video.SetDirectAudioVolume(track, 0f); } catch { }
                }

                // Once prepared, the real track count (at least 1) replaces the earlier 16 and
                // every track is routed to the muted sink again.
                video.prepareCompleted += delegate(VideoPlayer source)
                {
                    try
                    {
                        ushort count = source.audioTrackCount;
                        if (count < 1)
                            count = 1;

                        source.controlledAudioTrackCount = count;

                        for (ushort track = 0; track < count; track++)
                        {
                            try { source.SetTargetAudioSource(track, mutedSink); } catch { }
                            try { source.EnableAudioTrack(track, false); } catch { }
                            try { source.SetDirectAudioMute(track, true); } catch { }
                            try { source.SetDirectAudioVolume(track, 0f); } catch { }
                        }
                    }
                    catch
                    {
                    }
                };

                // Errors are reported only when debug logging is on.
                video.errorReceived += delegate(VideoPlayer source, string message)
                {
                    if (Plugin.DebugLogging.Value)
                        Plugin.Log.LogWarning(string.Format("Video page{0} error: {1}", pageNumber, message));
                };

                // A failure here is only logged; the slot still keeps its host, player, sink and
                // texture.
                try
                {
                    video.Prepare();
                    video.Play();
                }
                catch (Exception ex)
                {
                    if (Plugin.DebugLogging.Value)
                        Plugin.Log.LogWarning(string.Format("Video page{0} prepare/play failed: {1}", pageNumber, ex.Message));
                }

                slot.Host = host;
                slot.VideoPlayer = video;
                slot.MutedSink = mutedSink;
                slot.RenderTexture = renderTexture;
            }
            catch (Exception ex)
            {
                if (Plugin.DebugLogging.Value)
                    Plugin.Log.LogWarning(string.Format("CreateVideoSlot page{0} failed: {1}", pageNumber, ex.Message));
            }

            return slot;
        }

        private void OnDestroy()
        {
            // Each slot is cleaned up in its own try, so one failure does not skip the others.
            foreach (VideoSlot slot in slots.Values)
            {
                try
                {
                    if (slot.VideoPlayer != null) slot.VideoPlayer.Stop();
                    if (slot.MutedSink != null) slot.MutedSink.Stop();

                    if (slot.RenderTexture != null)
                    {
                        // The GPU memory is released before the texture object itself is
                        // destroyed.
                        slot.RenderTexture.Release();
                        Destroy(slot.RenderTexture);
                    }

                    if (slot.Host != null)
                        Destroy(slot.Host);
                }
                catch
                {
                }
            }

            // Emptying the dictionary stops later lookups from returning destroyed textures.
            slots.Clear();
        }

        /// <summary>
        /// Both mute and zero volume are set. The effect and reverb bypasses keep the sink out of
        /// any audio processing chain.
        /// </summary>
        private static void ConfigureMutedSink(AudioSource source)
        {
            if (source == null)
                return;

            source.playOnAwake = false;
            source.mute = true;
            source.volume = 0f;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.loop = false;
            source.panStereo = 0f;
            source.bypassEffects = true;
            source.bypassListenerEffects = true;
            source.bypassReverbZones = true;
            source.ignoreListenerPause = false;
            source.ignoreListenerVolume = false;
        }

        /// <summary>
        /// Same routing as the prepare handler, but using the player's current track count.
        /// </summary>
        private static void ForceVideoAudioIntoMutedSink(VideoSlot slot)
        {
            if (slot == null || slot.VideoPlayer == null)
                return;

            // This is intentionally called repeatedly because visibility/aspect/Unity
            // video state can be re-applied when the page becomes visible.
            if (slot.MutedSink != null)
                ConfigureMutedSink(slot.MutedSink);

            try { slot.VideoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource; } catch { }

            // The count falls back to 1 when reading it throws or reports zero, so at least track
            // 0 is always routed and muted.
            ushort count = 1;
            try
            {
                count = slot.VideoPlayer.audioTrackCount;
                if (count < 1)
                    count = 1;
            }
            catch
            {
                count = 1;
            }

            try { slot.VideoPlayer.controlledAudioTrackCount = count; } catch { }

            for (ushort track = 0; track < count; track++)
            {
                try
                {
                    if (slot.MutedSink != null)
                        slot.VideoPlayer.SetTargetAudioSource(track, slot.MutedSink);
                }
                catch
                {
                }

                try { slot.VideoPlayer.EnableAudioTrack(track, false); } catch { }
                try { slot.VideoPlayer.SetDirectAudioMute(track, true); } catch { }
                try { slot.VideoPlayer.SetDirectAudioVolume(track, 0f); } catch { }
            }
        }
    }
}
