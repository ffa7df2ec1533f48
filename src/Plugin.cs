/*
 * Replaces the textures on a clipboard item's Manual1 to Manual4 page materials with page files
 * loaded from disk, and pages past four by keeping an extended page number for each clipboard.
 * Awake binds the settings, finds the game's clipboard and grabbable types by reflection, loads
 * the page files, installs Harmony prefixes and postfixes on the page-turn methods, and registers
 * Netcode named messages. A page turn either runs locally or, while network sync is live, goes to
 * the server as a request; the server turns the page and broadcasts the result. Update drives
 * server broadcasts, late-join replays, client state requests and a throttled rescan that
 * retextures every clipboard and shows or hides its page renderers. All sync state is static, and
 * every clipboard shares one page number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.SceneManagement;

namespace BrabeZo.TutorialClipboardPages
{
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin. The same GUID also names the
    /// Harmony instance, so UnpatchSelf removes only the patches made here.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "BrabeZo.TutorialClipboardPages";
        public const string PluginName = "TutorialClipboardPages";
        public const string PluginVersion = "1.0.25";

        /// <summary>
        /// Holds BepInEx's logger from Awake. The static helpers log through it, so none of them
        /// may log before Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Harmony HarmonyInstance;

        /// <summary>
        /// Settings for where page files are found and how they are picked. All are bound in Awake,
        /// so any code that runs earlier sees null; several checks below test for null for that
        /// reason.
        /// </summary>
        internal static ConfigEntry<string> FolderName;
        internal static ConfigEntry<bool> PreferDllFolder;
        internal static ConfigEntry<bool> PreferMp4OverPng;
        internal static ConfigEntry<int> MaxPagesToScan;
        internal static ConfigEntry<bool> StopAtFirstMissingPage;

        /// <summary>
        /// Paging settings. The three raw-slot values pick which vanilla Manual material shows the
        /// previous, current and next page once the clipboard is past page four. Every read clamps
        /// them to 1..4.
        /// </summary>
        internal static ConfigEntry<bool> EnableExtendedPages;
        internal static ConfigEntry<bool> QERightIsForward;
        internal static ConfigEntry<int> ExtendedPreviousRawSlot;
        internal static ConfigEntry<int> ExtendedCurrentRawSlot;
        internal static ConfigEntry<int> ExtendedNextRawSlot;
        internal static ConfigEntry<bool> HidePreviousAndNextPageParts;

        /// <summary>
        /// Network settings. When EnableNetworkSync is off, IsNetworkAuthoritativeActive is always
        /// false and every page turn runs locally.
        /// </summary>
        internal static ConfigEntry<bool> EnableNetworkSync;
        internal static ConfigEntry<bool> AcceptClientPageSync;

        /// <summary>
        /// CloneMaterials chooses between renderer.materials, which gives per-renderer instances,
        /// and renderer.sharedMaterials, which edits the shared material assets.
        /// </summary>
        internal static ConfigEntry<bool> CloneMaterials;
        internal static ConfigEntry<float> RescanIntervalSeconds;

        /// <summary>
        /// Video settings. They are bound here and exposed as internal fields; this class itself
        /// does not read them.
        /// </summary>
        internal static ConfigEntry<int> VideoTextureWidth;
        internal static ConfigEntry<int> VideoTextureHeight;
        internal static ConfigEntry<string> VideoAspectMode;
        internal static ConfigEntry<bool> LoopMp4Pages;
        internal static ConfigEntry<bool> KeepHiddenMp4VisualsPlaying;
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Loaded pages keyed by page number. Numbers can have gaps when StopAtFirstMissingPage is
        /// off, so the highest page number can exceed Count. Image entries own their Texture2D;
        /// video entries hold only a path.
        /// </summary>
        internal static readonly Dictionary<int, PageMedia> Pages = new Dictionary<int, PageMedia>();
        /// <summary>
        /// Folder the current Pages came from. It is empty when no candidate folder held any page.
        /// </summary>
        internal static string ActiveFolder = string.Empty;

        /// <summary>
        /// Resolved by name in ResolveTypes. They stay null when the game types are not found, and
        /// every caller then does nothing or falls back to the vanilla path.
        /// </summary>
        private static Type clipboardItemType;
        private static Type grabbableObjectType;
        private static FieldInfo currentPageField;
        /// <summary>
        /// realtimeSinceStartup time before which Update skips the clipboard rescan. Setting it to
        /// 0 forces a rescan on the next frame.
        /// </summary>
        private static float nextScanTime;

        /// <summary>
        /// Netcode matches handlers by string, so these names must be identical on host and
        /// clients. A turn request carries a ulong clipboard id and an int delta, a page state
        /// carries a ulong id and an int page, and a state request carries only the id.
        /// </summary>
        private const string PageTurnRequestMessageName = "BrabeZo.TutorialClipboardPages.PageTurnRequest.v1";
        private const string PageStateMessageName = "BrabeZo.TutorialClipboardPages.PageState.v1";
        private const string PageStateRequestMessageName = "BrabeZo.TutorialClipboardPages.PageStateRequest.v1";

        /// <summary>
        /// Records which NetworkManager the handlers were registered on, so a new singleton, such
        /// as one from a fresh session, is spotted and registered again.
        /// </summary>
        private static bool networkMessageRegistered;
        private static NetworkManager registeredNetworkManager;
        /// <summary>
        /// Kept apart from registeredNetworkManager because the connect callback is moved between
        /// managers by RegisterConnectionCallback, and OnDestroy uses it to unsubscribe.
        /// </summary>
        private static NetworkManager registeredCallbackNetworkManager;
        /// <summary>
        /// Both dictionaries are keyed by clipboard id. GetClipboardNetworkId returns 0 for every
        /// object, so in practice each holds only the key 0. Pending holds pages received or
        /// applied from the network; ServerAuthoritative holds every page remembered through
        /// RememberAuthoritativePage.
        /// </summary>
        private static readonly Dictionary<ulong, int> PendingNetworkPages = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, int> ServerAuthoritativePages = new Dictionary<ulong, int>();
        /// <summary>
        /// Client id mapped to the realtimeSinceStartup deadline until which the server keeps
        /// resending page state to that client.
        /// </summary>
        private static readonly Dictionary<ulong, float> LateJoinPageReplayUntil = new Dictionary<ulong, float>();
        /// <summary>
        /// Next due times for the server heartbeat broadcast, the client state request, and the
        /// targeted late-join replay.
        /// </summary>
        private static float nextServerStateHeartbeatTime;
        private static float nextClientStateRequestTime;
        private static float nextLateJoinTargetedReplayTime;
        /// <summary>
        /// Global fallback page for when no per-id entry exists. The bool tells a real remembered
        /// page apart from the default 1.
        /// </summary>
        private static int lastKnownAuthoritativePage = 1;
        private static bool hasKnownAuthoritativePage;
        /// <summary>
        /// Time and delta of the last turn request the client sent, used to drop a repeat of the
        /// same direction within 0.08 s.
        /// </summary>
        private static float lastClientTurnRequestTime;
        private static int lastClientTurnRequestDelta;

        internal enum PageMediaType
        {
            Image,
            Video
        }

        /// <summary>
        /// One loaded page file. Texture is set only for images; a video page's texture is a render
        /// texture taken from the clipboard's video controller at draw time.
        /// </summary>
        internal class PageMedia
        {
            public int PageNumber;
            public string FilePath;
            public PageMediaType MediaType;
            public Texture Texture;
        }

        /// <summary>
        /// The settings must be bound before the calls at the end of this method, because they read
        /// DebugLogging, MaxPagesToScan and the other entries.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            FolderName = Config.Bind("Images", "Image folder name", PluginName,
                "Folder that contains page1.png, page2.mp4, page3.png, etc. This keeps the same folder name as older TutorialClipboardPages versions.");

            PreferDllFolder = Config.Bind("Images", "Prefer folder beside DLL", true,
                "If true, the first checked path is a folder named TutorialClipboardPages beside this DLL.");

            PreferMp4OverPng = Config.Bind("Images", "Prefer mp4 over png when both exist", true,
                "If true, page1.mp4 wins over page1.png when both exist for the same page number.");

            MaxPagesToScan = Config.Bind("Images", "Max pages to scan", 999,
                "Highest page number the mod will check.");

            StopAtFirstMissingPage = Config.Bind("Images", "Stop at first missing page", true,
                "If true, the page list stops when it reaches the first missing page after page1. Keep page numbers unbroken.");

            EnableExtendedPages = Config.Bind("Pages", "Enable more than four pages", true,
                "If true, page5+ works by managing an extended page number and only rendering the current page plane outside the vanilla 1-4 range.");

            QERightIsForward = Config.Bind("Pages", "QE right is forward", true,
                "Used for left/right page flip direction. If Q/E turns backwards, set this false.");

            ExtendedPreviousRawSlot = Config.Bind("Pages", "Extended previous raw slot", 2,
                "Which vanilla Manual slot should show the previous curled-up page when on page5+. Updated default is 2.");

            ExtendedCurrentRawSlot = Config.Bind("Pages", "Extended current raw slot", 4,
                "Which vanilla Manual slot is the readable current page when on page5+. Default 4 based on testing.");

            ExtendedNextRawSlot = Config.Bind("Pages", "Extended next raw slot", 3,
                "Which vanilla Manual slot should show the next page under the current page when on page5+. Updated default is 3.");


            HidePreviousAndNextPageParts = Config.Bind("Pages", "Hide previous and next page parts", true,
                "If true, only the current readable page plane is shown. Previous curled page and next under-page visuals are hidden for both vanilla pages 1-4 and extended page5+.");

            EnableNetworkSync = Config.Bind("Network", "Sync extended pages over network", true,
                "If true, page changes are synced with host and clients using a small custom Netcode message. Required for page5+ multiplayer sync.");

            AcceptClientPageSync = Config.Bind("Network", "Accept page turns from clients", true,
                "If true, clients can tell the host which clipboard page they flipped to. Keep true unless you only want the host to control clipboard pages.");

            CloneMaterials = Config.Bind("Replacement", "Clone clipboard page materials", true,
                "If true, clone Manual1-Manual4 materials before replacing textures.");

            RescanIntervalSeconds = Config.Bind("Performance", "Rescan interval seconds", 0.2f,
                "How often the mod refreshes clipboard page textures.");

            VideoTextureWidth = Config.Bind("Video", "MP4 render texture width", 900,
                "Render texture width used for MP4 pages. Vanilla manual textures are 900x1260.");

            VideoTextureHeight = Config.Bind("Video", "MP4 render texture height", 1260,
                "Render texture height used for MP4 pages. Vanilla manual textures are 900x1260.");

            VideoAspectMode = Config.Bind("Video", "MP4 aspect mode", "FitInside",
                "VideoPlayer aspect ratio mode. Good values: FitInside, FitVertically, FitHorizontally, Stretch.");

            LoopMp4Pages = Config.Bind("Video", "Loop mp4 pages", true,
                "If true, MP4 pages loop visually.");

            KeepHiddenMp4VisualsPlaying = Config.Bind("Video", "Keep hidden MP4 visuals playing", true,
                "If true, MP4 pages keep advancing visually even while not displayed. Audio is always disabled.");
            DebugLogging = Config.Bind("Debug", "Debug logging", false,
                "Logs page turns, material remapping, hidden renderer state, and video state.");

            // Order matters: PatchPageTurnMethods needs grabbableObjectType from ResolveTypes.
            // Registration usually fails this early because no NetworkManager exists yet; Update
            // keeps retrying.
            ResolveTypes();
            LoadPages();
            PatchPageTurnMethods();
            TryRegisterNetworkMessages();

            // Each scene load resolves types again and reloads the page files, so the list
            // reflects newly loaded assemblies and any files changed on disk.
            SceneManager.sceneLoaded += OnSceneLoaded;
            nextScanTime = 0f;

            Log.LogInfo($"{PluginName} {PluginVersion} loaded. Loaded {Pages.Count} custom clipboard page file(s). Server-authoritative page turns enabled. MP4 audio disabled.");
        }

        /// <summary>
        /// Undoes what Awake set up: the scene hook, the Harmony patches, the connect callback and
        /// the image textures. Each teardown step swallows its own exception so a failure cannot
        /// stop the later steps.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;

            try
            {
                HarmonyInstance?.UnpatchSelf();
            }
            catch
            {
            }

            try
            {
                if (registeredCallbackNetworkManager != null)
                    registeredCallbackNetworkManager.OnClientConnectedCallback -= OnClientConnectedForPageSync;
            }
            catch
            {
            }

            CleanupLoadedImages();
        }

        /// <summary>
        /// Runs every frame. Registration comes first so the handlers exist before any send below.
        /// Each network step checks its own role and timer and returns early when there is nothing
        /// due.
        /// </summary>
        private void Update()
        {
            TryRegisterNetworkMessages();
            BroadcastCurrentPageStateForLateJoiners();
            ReplayPageStateToRecentlyJoinedClients();
            RequestCurrentPageStateFromServerHeartbeat();

            if (Time.realtimeSinceStartup < nextScanTime)
                return;

            // The interval has a floor of 0.05 s. For example, a setting of 0.01 still rescans at
            // most every 0.05 s, and the default 0.2 rescans five times a second.
            nextScanTime = Time.realtimeSinceStartup + Mathf.Max(0.05f, RescanIntervalSeconds.Value);
            ApplyToAllClipboards();
        }

        /// <summary>
        /// Zeroes both timers so the new scene is rescanned at once and a client asks for the
        /// current page on the next Update.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            nextScanTime = 0f;
            nextClientStateRequestTime = 0f;
            ResolveTypes();
            LoadPages();
        }

        /// <summary>
        /// Fills the three reflection handles. currentPage is looked up as a public or non-public
        /// instance field, so the clipboard's raw page can be read and written whatever its access
        /// level.
        /// </summary>
        private static void ResolveTypes()
        {
            try
            {
                clipboardItemType = FindTypeByName("ClipboardItem");
                grabbableObjectType = FindTypeByName("GrabbableObject");
                currentPageField = clipboardItemType != null
                    ? clipboardItemType.GetField("currentPage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    : null;

                if (DebugLogging != null && DebugLogging.Value)
                {
                    Log.LogInfo($"Clipboard type: {clipboardItemType?.FullName ?? "null"}");
                    Log.LogInfo($"GrabbableObject type: {grabbableObjectType?.FullName ?? "null"}");
                    Log.LogInfo($"currentPage field: {currentPageField != null}");
                }
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"ResolveTypes failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the first type whose simple or full name matches, in AppDomain assembly order.
        /// GetTypes throws on assemblies with types that cannot load; the catch skips that assembly
        /// and keeps searching.
        /// </summary>
        private static Type FindTypeByName(string typeName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetTypes().FirstOrDefault(x => x.Name == typeName || x.FullName == typeName);
                    if (t != null)
                        return t;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// The Harmony instance is created even when no grabbable type is found, so OnDestroy's
        /// UnpatchSelf always has an instance to call.
        /// </summary>
        private static void PatchPageTurnMethods()
        {
            try
            {
                HarmonyInstance = new Harmony(PluginGuid);

                if (grabbableObjectType == null)
                    return;

                // ItemActivate handles Q/E in the inventory/held item path.
                // ItemInteractLeftRight handles the in-world manual click path.
                // Client-local versions are included because clients can call these through the client-side object path.
                PatchGrabbableMethod("ItemActivate", new Type[] { typeof(bool), typeof(bool) }, "ItemActivatePrefix", "ItemActivatePostfix");
                // The prefix and postfix are shared with ItemInteractLeftRight, since both methods
                // take a single bool named right and Harmony binds patch parameters by name.
                PatchGrabbableMethod("ItemInteractLeftRight", new Type[] { typeof(bool) }, "ItemInteractLeftRightPrefix", "ItemInteractLeftRightPostfix");
                PatchGrabbableMethod("ItemInteractLeftRightOnClient", new Type[] { typeof(bool) }, "ItemInteractLeftRightPrefix", "ItemInteractLeftRightPostfix");

                if (DebugLogging.Value)
                    Log.LogInfo("Clipboard page-turn patches installed.");
            }
            catch (Exception e)
            {
                Log.LogWarning($"Failed to patch page turn methods. Extended pages may not turn correctly: {e.Message}");
            }
        }

        /// <summary>
        /// Looks the method up by exact parameter types on GrabbableObject. A method the game does
        /// not have is silently skipped, so a missing overload only loses that input path.
        /// </summary>
        private static void PatchGrabbableMethod(string methodName, Type[] args, string prefixName, string postfixName)
        {
            try
            {
                MethodInfo method = grabbableObjectType.GetMethod(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    args,
                    null);

                if (method == null)
                    return;

                // The patch methods are looked up on this class by name. They must stay public or
                // non-public static with these exact names, or HarmonyMethod receives null and the
                // patch attempt fails inside the catch.
                MethodInfo prefix = typeof(Plugin).GetMethod(prefixName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo postfix = typeof(Plugin).GetMethod(postfixName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                // The patch goes on the base GrabbableObject method, so every grabbable item
                // passes through these handlers; HandlePageTurn filters for clipboard instances.
                HarmonyInstance.Patch(
                    method,
                    prefix: new HarmonyMethod(prefix),
                    postfix: new HarmonyMethod(postfix));

                if (DebugLogging.Value)
                    Log.LogInfo($"Patched {method.DeclaringType.FullName}.{method.Name}");
            }
            catch (Exception e)
            {
                if (DebugLogging.Value)
                    Log.LogWarning($"Could not patch {methodName}: {e.Message}");
            }
        }

        // void ItemActivate(bool used, bool buttonDown)
        public static bool ItemActivatePrefix(object __instance, bool used, bool buttonDown)
        {
            // Only the press edge turns a page. Activate always passes +1, so this input only
            // moves forward. Returning false from a Harmony prefix skips the vanilla method.
            if (!buttonDown)
                return true;

            return HandlePageTurn(__instance, 1);
        }

        /// <summary>
        /// Runs after vanilla Activate when the prefix let it run, so the extended state follows
        /// whatever raw page vanilla just turned to.
        /// </summary>
        public static void ItemActivatePostfix(object __instance, bool used, bool buttonDown)
        {
            if (!buttonDown)
                return;

            // The server owns page truth. Do not sync clients from local raw vanilla page state,
            // because a delayed client turn request can otherwise teleport the clipboard back.
            if (IsNetworkAuthoritativeActive())
                return;

            SyncStateFromVanillaRaw(__instance);
        }

        // void ItemInteractLeftRight(bool right)
        public static bool ItemInteractLeftRightPrefix(object __instance, bool right)
        {
            // Maps the side pressed to a direction using the setting. For example, right=true with
            // QERightIsForward true gives +1, and right=true with the setting false gives -1.
            int delta = (right == QERightIsForward.Value) ? 1 : -1;
            return HandlePageTurn(__instance, delta);
        }

        /// <summary>
        /// Same purpose as ItemActivatePostfix, for the left/right interaction path.
        /// </summary>
        public static void ItemInteractLeftRightPostfix(object __instance, bool right)
        {
            // Do not overwrite client-local display state from local raw vanilla page state.
            if (IsNetworkAuthoritativeActive())
                return;

            SyncStateFromVanillaRaw(__instance);
        }

        /// <summary>
        /// Decides whether vanilla page turning runs; true lets it run. Non-clipboards and setups
        /// with no pages fall through to vanilla. In network mode the turn is always taken over.
        /// Locally, it takes over only when extended pages are enabled and a page above four is
        /// loaded.
        /// </summary>
        private static bool HandlePageTurn(object instance, int delta)
        {
            try
            {
                if (!IsClipboardInstance(instance))
                    return true;

                Component component = instance as Component;
                if (component == null)
                    return true;

                // Uses the highest page number, not the page count, so a folder with pages 1, 2
                // and 5 gives 5.
                int maxPage = GetMaxPageNumber();
                if (maxPage <= 0)
                    return true;

                // Server-authoritative network mode: never let local vanilla raw pages fight the server.
                if (IsNetworkAuthoritativeActive())
                {
                    NetworkManager nm = NetworkManager.Singleton;

                    // The host turns the page itself and broadcasts it with id 0; a client only
                    // sends a request. Either way vanilla is blocked so no raw page change can
                    // race the server's state.
                    if (nm != null && nm.IsServer)
                    {
                        ApplyServerAuthoritativeTurn(component, instance, delta, true, 0UL);
                    }
                    else
                    {
                        // Do not update the local page until the server accepts and rebroadcasts it.
                        SendClientTurnRequest(component.gameObject, delta);
                    }

                    return false;
                }

                // Only intercept page5+ locally outside network-authoritative multiplayer.
                if (!EnableExtendedPages.Value || maxPage <= 4)
                    return true;

                // Refreshes the state from the raw page before computing, so a vanilla turn within
                // pages 1 to 4 is picked up.
                ClipboardPageState state = GetState(component);
                state.SyncFromRaw(instance, false);

                // Worked example with seven pages: at page 4, delta +1 gives next 5, which is a
                // crossing into the extended range. At page 1, delta -1 clamps to 1, and the equal
                // pages block vanilla.
                int current = Mathf.Clamp(state.ExtendedCurrentPage, 1, maxPage);
                int next = Mathf.Clamp(current + delta, 1, maxPage);
                if (next == current)
                    return false;

                // A turn that stays inside 1..4 matches none of these, skips the block and returns
                // true, so vanilla performs it.
                bool crossingIntoExtended = current <= 4 && next > 4;
                bool crossingOutOfExtended = current > 4 && next <= 4;
                bool turningInsideExtended = current > 4;

                if (crossingIntoExtended || crossingOutOfExtended || turningInsideExtended)
                {
                    state.ExtendedCurrentPage = next;
                    // Past page four the clipboard is pinned to the configured current slot
                    // (default 4). At or below four the raw slot equals the page number.
                    state.LastRawPage = next > 4 ? Mathf.Clamp(ExtendedCurrentRawSlot.Value, 1, 4) : Mathf.Clamp(next, 1, 4);
                    // Stamps SuppressRawSyncUntil 0.35 s ahead on the state component, right
                    // before the raw page is written.
                    state.SuppressRawSyncUntil = Time.realtimeSinceStartup + 0.35f;

                    // Writing the raw field directly stands in for the vanilla turn that the false
                    // return skips.
                    WriteCurrentClipboardPage(instance, state.LastRawPage);

                    ClipboardPageVideoController videoController = component.gameObject.GetComponent<ClipboardPageVideoController>();
                    if (videoController != null)
                        videoController.ForceRefreshSoon();

                    if (DebugLogging.Value)
                        Log.LogInfo($"LOCAL EXT page turn {current} -> {next}; forced raw slot={state.LastRawPage}; delta={delta}");

                    // The skipped vanilla method would normally have made the flip sound, so one
                    // is played here.
                    TryPlayExtendedFlipSound(component);
                    return false;
                }
            }
            catch (Exception e)
            {
                if (DebugLogging.Value)
                    Log.LogWarning($"HandlePageTurn failed: {e.Message}");
            }

            // Reached for turns inside 1..4 and after any exception, so a failure falls back to
            // vanilla behaviour.
            return true;
        }

        private static void SyncStateFromVanillaRaw(object instance)
        {
            try
            {
                if (!IsClipboardInstance(instance))
                    return;

                Component component = instance as Component;
                if (component == null)
                    return;

                ClipboardPageState state = GetState(component);
                // The true argument here differs from the false passed in HandlePageTurn; this
                // one comes from a postfix after vanilla has changed the raw page.
                state.SyncFromRaw(instance, true);

                ClipboardPageVideoController controller = component.gameObject.GetComponent<ClipboardPageVideoController>();
                if (controller != null)
                    controller.ForceRefreshSoon();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false when the clipboard type was never resolved, which sends every caller down
        /// its pass-through path.
        /// </summary>
        private static bool IsClipboardInstance(object instance)
        {
            try
            {
                if (instance == null || clipboardItemType == null)
                    return false;

                return clipboardItemType.IsInstanceOfType(instance);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the per-clipboard state component when missing. While ExtendedCurrentPage is not
        /// positive it seeds the state from the raw page, capped by the loaded page count, with 1
        /// as the cap when no pages exist.
        /// </summary>
        private static ClipboardPageState GetState(Component component)
        {
            ClipboardPageState state = component.gameObject.GetComponent<ClipboardPageState>();
            if (state == null)
                state = component.gameObject.AddComponent<ClipboardPageState>();

            if (state.ExtendedCurrentPage <= 0)
            {
                int readPage = ReadCurrentClipboardPage(component);
                state.ExtendedCurrentPage = Mathf.Clamp(readPage, 1, Mathf.Max(1, GetMaxPageNumber()));
                state.LastRawPage = Mathf.Clamp(readPage, 1, 4);
            }

            return state;
        }

        /// <summary>
        /// Returns the vanilla page clamped to 1..4. A missing field, null item, unparsable value
        /// or exception all give 1.
        /// </summary>
        internal static int ReadCurrentClipboardPage(object clipboardItem)
        {
            try
            {
                if (clipboardItem == null || currentPageField == null)
                    return 1;

                object value = currentPageField.GetValue(clipboardItem);

                if (value is int intValue)
                    return Mathf.Clamp(intValue, 1, 4);

                // Handles a field of a non-int type whose text is a number; a value of 7 would
                // still clamp to 4.
                if (value != null && int.TryParse(value.ToString(), out int parsed))
                    return Mathf.Clamp(parsed, 1, 4);
            }
            catch
            {
            }

            return 1;
        }

        private static void WriteCurrentClipboardPage(object clipboardItem, int rawPage)
        {
            try
            {
                if (clipboardItem == null || currentPageField == null)
                    return;

                // Only values from 1 to 4 ever reach the vanilla field, since vanilla has only
                // four page materials.
                currentPageField.SetValue(clipboardItem, Mathf.Clamp(rawPage, 1, 4));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps an extended page onto a vanilla slot in cycles of four. For example, page 6 gives
        /// ((6-1)%4)+1 = 2, page 4 stays 4, and 0 or negatives become 1.
        /// </summary>
        internal static int ToVanillaRawPage(int extendedPage)
        {
            return ((Mathf.Max(1, extendedPage) - 1) % 4) + 1;
        }

        /// <summary>
        /// Returns 0 when nothing is loaded, and callers treat that as "no custom pages". Otherwise
        /// it returns the highest key, which can exceed Count when there are gaps.
        /// </summary>
        internal static int GetMaxPageNumber()
        {
            if (Pages.Count == 0)
                return 0;

            return Pages.Keys.Max();
        }

        /// <summary>
        /// Picks one existing AudioSource under the clipboard, including inactive children, and
        /// plays its own clip once. Nothing is created, and nothing plays if no source qualifies.
        /// </summary>
        private static void TryPlayExtendedFlipSound(Component clipboardComponent)
        {
            if (clipboardComponent == null)
                return;

            try
            {
                // Vanilla page-flip audio is usually attached to the clipboard object.
                // Play an existing AudioSource one-shot instead of adding a new source every time,
                // which avoids breaking Unity Netcode spawned-object serialization.
                AudioSource[] sources = clipboardComponent.GetComponentsInChildren<AudioSource>(true);
                if (sources == null || sources.Length == 0)
                    return;

                AudioSource best = null;

                foreach (AudioSource source in sources)
                {
                    // Looping sources and sources with no clip are never chosen.
                    if (source == null || source.clip == null || source.loop)
                        continue;

                    // A null clip name becomes empty text, so the keyword checks below cannot
                    // throw.
                    string clipName = source.clip.name != null ? source.clip.name.ToLowerInvariant() : string.Empty;

                    // Prefer clips that look like the page flip / paper sound.
                    if (clipName.Contains("page") || clipName.Contains("paper") || clipName.Contains("flip") || clipName.Contains("manual"))
                    {
                        // A keyword match wins at once and ends the search, even if a short
                        // fallback was picked earlier.
                        best = source;
                        break;
                    }

                    // Fallback: any short non-looping clipboard sound.
                    if (best == null && source.clip.length > 0f && source.clip.length <= 2f)
                        best = source;
                }

                // For example, a source with a 1.5 s clip named "thud" is kept as the fallback,
                // but a later source whose clip name contains "paper" replaces it.
                if (best != null && best.clip != null)
                {
                    best.PlayOneShot(best.clip);
                }
            }
            catch (Exception e)
            {
                if (DebugLogging.Value)
                    Log.LogWarning($"TryPlayExtendedFlipSound failed: {e.Message}");
            }
        }

        /// <summary>
        /// True only when sync is enabled and a NetworkManager singleton is listening with a
        /// messaging manager. Every network path and the choice between local and server turns
        /// depend on it.
        /// </summary>
        private static bool IsNetworkAuthoritativeActive()
        {
            try
            {
                if (EnableNetworkSync == null || !EnableNetworkSync.Value)
                    return false;

                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && nm.CustomMessagingManager != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs every frame from Update. It does nothing once handlers are bound to the current
        /// singleton, and binds them again when the singleton changes.
        /// </summary>
        private static void TryRegisterNetworkMessages()
        {
            try
            {
                if (EnableNetworkSync == null || !EnableNetworkSync.Value)
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null)
                    return;

                if (networkMessageRegistered && registeredNetworkManager == nm)
                    return;

                // Clears any handler already under these names before binding, so binding again on
                // the same manager leaves exactly one handler per name.
                try { nm.CustomMessagingManager.UnregisterNamedMessageHandler(PageTurnRequestMessageName); } catch { }
                try { nm.CustomMessagingManager.UnregisterNamedMessageHandler(PageStateMessageName); } catch { }
                try { nm.CustomMessagingManager.UnregisterNamedMessageHandler(PageStateRequestMessageName); } catch { }

                nm.CustomMessagingManager.RegisterNamedMessageHandler(PageTurnRequestMessageName, OnReceiveTurnRequestMessage);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(PageStateMessageName, OnReceivePageStateMessage);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(PageStateRequestMessageName, OnReceivePageStateRequestMessage);
                // Recorded only after all three handlers are bound; an exception leaves the flags
                // reset so the next Update tries again.
                registeredNetworkManager = nm;
                networkMessageRegistered = true;
                RegisterConnectionCallback(nm);

                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogInfo("Registered TutorialClipboardPages server-authoritative network messages.");
            }
            catch (Exception e)
            {
                networkMessageRegistered = false;
                registeredNetworkManager = null;

                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"TryRegisterNetworkMessages failed: {e.Message}");
            }
        }


        /// <summary>
        /// Keeps the connect callback on exactly one manager. It detaches from the previous
        /// manager, then removes and re-adds on the new one so the handler is never attached twice.
        /// </summary>
        private static void RegisterConnectionCallback(NetworkManager manager)
        {
            try
            {
                if (manager == null || registeredCallbackNetworkManager == manager)
                    return;

                if (registeredCallbackNetworkManager != null)
                {
                    try { registeredCallbackNetworkManager.OnClientConnectedCallback -= OnClientConnectedForPageSync; } catch { }
                }

                try { manager.OnClientConnectedCallback -= OnClientConnectedForPageSync; } catch { }
                manager.OnClientConnectedCallback += OnClientConnectedForPageSync;
                registeredCallbackNetworkManager = manager;
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"RegisterConnectionCallback failed: {e.Message}");
            }
        }

        /// <summary>
        /// Server side of late join: sends the current page to the new client at once and starts a
        /// 12 s window of repeated targeted sends.
        /// </summary>
        private static void OnClientConnectedForPageSync(ulong clientId)
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer)
                    return;

                // Late joiners can connect before they have spawned/seen the clipboard.
                // Queue a repeated targeted sync so their local clipboard snaps to page5 without needing a heartbeat.
                LateJoinPageReplayUntil[clientId] = Time.realtimeSinceStartup + 12.0f;
                // Zeroing the replay timer makes the next Update run a targeted replay without
                // waiting 0.75 s.
                nextLateJoinTargetedReplayTime = 0f;

                // Id 0 is the shared key used for every clipboard.
                ulong clipboardId = 0UL;
                int currentPage = GetServerAuthoritativePage(clipboardId);
                SendAuthoritativePageStateToClient(clientId, clipboardId, currentPage);

                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogInfo($"Queued repeated clipboard page state sync for connected client {clientId}. clipboard={clipboardId}, page={currentPage}");
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"OnClientConnectedForPageSync failed: {e.Message}");
            }
        }

        /// <summary>
        /// Answers "what page is it" on the server, in this order: the stored entry for the id, the
        /// global last-known page, a found clipboard's extended state, its raw vanilla page, and
        /// finally the last-known page, which starts at 1. Results are clamped to the loaded range.
        /// </summary>
        private static int GetServerAuthoritativePage(ulong clipboardId)
        {
            int maxPage = Mathf.Max(1, GetMaxPageNumber());

            try
            {
                if (ServerAuthoritativePages.TryGetValue(clipboardId, out int known))
                    return Mathf.Clamp(known, 1, maxPage);

                if (hasKnownAuthoritativePage)
                    return Mathf.Clamp(lastKnownAuthoritativePage, 1, maxPage);

                // Reached only before any page has been remembered; the page found here is
                // remembered, so later calls stop at the first lookup.
                GameObject target = FindClipboardByNetworkId(clipboardId);
                if (target != null)
                {
                    ClipboardPageState state = target.GetComponent<ClipboardPageState>();
                    if (state != null && state.ExtendedCurrentPage > 0)
                    {
                        int statePage = Mathf.Clamp(state.ExtendedCurrentPage, 1, maxPage);
                        RememberAuthoritativePage(clipboardId, statePage);
                        return statePage;
                    }

                    // Fallback for early/non-extended setups: use raw page, but still cap by real loaded page count.
                    object clipboardItem = null;
                    if (clipboardItemType != null)
                        clipboardItem = target.GetComponent(clipboardItemType);

                    // The raw page is capped at the smaller of 4 and the page count. For example,
                    // raw page 3 with only two pages loaded gives 2.
                    int raw = Mathf.Clamp(ReadCurrentClipboardPage(clipboardItem), 1, Mathf.Min(4, maxPage));
                    RememberAuthoritativePage(clipboardId, raw);
                    return raw;
                }
            }
            catch
            {
            }

            return Mathf.Clamp(lastKnownAuthoritativePage, 1, maxPage);
        }


        /// <summary>
        /// Single place that records a page as authoritative. It updates the per-id entry and the
        /// global fallback together, so both lookups agree.
        /// </summary>
        private static void RememberAuthoritativePage(ulong clipboardId, int page)
        {
            int maxPage = Mathf.Max(1, GetMaxPageNumber());
            page = Mathf.Clamp(page, 1, maxPage);
            ServerAuthoritativePages[clipboardId] = page;
            lastKnownAuthoritativePage = page;
            hasKnownAuthoritativePage = true;
        }

        /// <summary>
        /// Server heartbeat: every 2 s it broadcasts the current shared page to all clients, so a
        /// client that missed a turn or joined late converges without asking.
        /// </summary>
        private static void BroadcastCurrentPageStateForLateJoiners()
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer)
                    return;

                if (Time.realtimeSinceStartup < nextServerStateHeartbeatTime)
                    return;

                // Sets the due time before sending, so a send that throws still waits the full 2
                // s.
                nextServerStateHeartbeatTime = Time.realtimeSinceStartup + 2.0f;

                // Keep all clients in sync. This is cheap: one tiny named message every couple seconds.
                ulong generalClipboardId = 0UL;
                // Lookup with id 0 always returns the shared page.
                int generalPage = GetServerAuthoritativePage(generalClipboardId);
                SendAuthoritativePageState(generalClipboardId, generalPage);
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"BroadcastCurrentPageStateForLateJoiners failed: {e.Message}");
            }
        }

        /// <summary>
        /// Every 0.75 s during a client's 12 s window after connecting, resends the shared page to
        /// that client alone. This covers a client whose clipboard was not present when the first
        /// message arrived.
        /// </summary>
        private static void ReplayPageStateToRecentlyJoinedClients()
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null)
                    return;

                // No clients waiting means no timer reset and no page lookup.
                if (LateJoinPageReplayUntil.Count == 0)
                    return;

                if (Time.realtimeSinceStartup < nextLateJoinTargetedReplayTime)
                    return;

                nextLateJoinTargetedReplayTime = Time.realtimeSinceStartup + 0.75f;

                ulong generalClipboardId = 0UL;
                int page = GetServerAuthoritativePage(generalClipboardId);

                // Expired ids are gathered first and removed after the loop, because a Dictionary
                // cannot be modified while it is being enumerated.
                float now = Time.realtimeSinceStartup;
                List<ulong> expired = new List<ulong>();
                foreach (KeyValuePair<ulong, float> kv in LateJoinPageReplayUntil)
                {
                    ulong targetClientId = kv.Key;
                    if (now > kv.Value)
                    {
                        expired.Add(targetClientId);
                        continue;
                    }

                    // The host's own client id is skipped; its state is already local.
                    if (targetClientId == nm.LocalClientId)
                        continue;

                    // Defaults to true so that, if the connected-client list cannot be read, the
                    // send is still attempted.
                    bool stillConnected = true;
                    try
                    {
                        stillConnected = nm.ConnectedClientsIds.Contains(targetClientId);
                    }
                    catch
                    {
                        // If this API shape changes, still attempt a send. SendNamedMessage will fail safely if invalid.
                    }

                    // A client that left before its window ended is dropped early instead of being
                    // sent to until the deadline.
                    if (!stillConnected)
                    {
                        expired.Add(targetClientId);
                        continue;
                    }

                    SendAuthoritativePageStateToClient(targetClientId, generalClipboardId, page);
                }

                foreach (ulong clientId in expired)
                    LateJoinPageReplayUntil.Remove(clientId);
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"ReplayPageStateToRecentlyJoinedClients failed: {e.Message}");
            }
        }

        /// <summary>
        /// Client heartbeat: asks the server for the current page every 1.25 s. It shares
        /// nextClientStateRequestTime with RequestPageStateWhenClipboardIsSeenOnClient, so
        /// whichever fires first sets the next due time.
        /// </summary>
        private static void RequestCurrentPageStateFromServerHeartbeat()
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.IsServer || nm.CustomMessagingManager == null)
                    return;

                if (Time.realtimeSinceStartup < nextClientStateRequestTime)
                    return;

                nextClientStateRequestTime = Time.realtimeSinceStartup + 1.25f;
                SendClientPageStateRequest(0UL);
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"RequestCurrentPageStateFromServerHeartbeat failed: {e.Message}");
            }
        }

        /// <summary>
        /// Sends only the clipboard id to the server. The server ignores the value and replies with
        /// the shared page to this sender alone.
        /// </summary>
        private static void SendClientPageStateRequest(ulong clipboardId)
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.IsServer || nm.CustomMessagingManager == null)
                    return;

                // An 8-byte ulong fits in the 16-byte buffer. The writer is disposed by using,
                // which releases the Temp allocation.
                using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(clipboardId);
                    nm.CustomMessagingManager.SendNamedMessage(PageStateRequestMessageName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }

                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogInfo($"Client requested authoritative clipboard page. clipboard={clipboardId}");
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"SendClientPageStateRequest failed: {e.Message}");
            }
        }

        /// <summary>
        /// Server handler for a client's turn request. It reads the id and delta in the same order
        /// SendClientTurnRequest wrote them, then applies the turn and broadcasts the new page.
        /// </summary>
        private static void OnReceiveTurnRequestMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer)
                    return;

                // With AcceptClientPageSync off, only requests whose sender is the host's own
                // client id are processed.
                if (!AcceptClientPageSync.Value && senderClientId != nm.LocalClientId)
                    return;

                reader.ReadValueSafe(out ulong clipboardId);
                reader.ReadValueSafe(out int delta);
                // Any delta is reduced to one page: 0 or positive becomes +1 and negative becomes
                // -1, so a request can never skip pages.
                delta = delta < 0 ? -1 : 1;

                // With id 0 this returns the first clipboard found in the scene. Without one the
                // request is dropped, since the turn needs a component.
                GameObject target = FindClipboardByNetworkId(clipboardId);
                if (target == null)
                    return;

                object clipboardItem = null;
                if (clipboardItemType != null)
                    clipboardItem = target.GetComponent(clipboardItemType);

                // Falls back to the first component on the object when it has no typed clipboard,
                // such as an object found only by the ClipboardManual name.
                Component component = clipboardItem as Component;
                if (component == null)
                    component = target.GetComponent<Component>();

                // The clipboard id from the message is passed as the key, so the server's stored
                // page for that id is the base of the turn.
                ApplyServerAuthoritativeTurn(component, clipboardItem, delta, true, clipboardId);

                if (DebugLogging.Value)
                    Log.LogInfo($"Server accepted client {senderClientId} page turn request. clipboard={clipboardId}, delta={delta}");
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"OnReceiveTurnRequestMessage failed: {e.Message}");
            }
        }

        /// <summary>
        /// Server handler for a client's state request. Replies go only to the sender, using the
        /// shared page.
        /// </summary>
        private static void OnReceivePageStateRequestMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer)
                    return;

                // Reading the id still consumes the payload, even though its value is not used.
                reader.ReadValueSafe(out ulong requestedClipboardId);

                // Ignore the requested ID and answer with the active/general clipboard page.
                // This makes late-join sync resilient even when clipboard object IDs are not the useful signal.
                ulong serverClipboardId = 0UL;
                // Example: after the host turns to page 6, a client that joins later asks, and
                // this returns 6 from the stored entry.
                int currentPage = GetServerAuthoritativePage(serverClipboardId);

                SendAuthoritativePageStateToClient(senderClientId, serverClipboardId, currentPage);

                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogInfo($"Server answered clipboard page request from client {senderClientId}. clipboard={serverClipboardId}, page={currentPage}");
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"OnReceivePageStateRequestMessage failed: {e.Message}");
            }
        }

        /// <summary>
        /// Client-side receiver of the page. It remembers the page, stores it as pending and
        /// applies it to every found clipboard. A message arriving before any clipboard exists is
        /// kept and applied by later scans.
        /// </summary>
        private static void OnReceivePageStateMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                // Reads in the order the send methods wrote: ulong id, then int page.
                reader.ReadValueSafe(out ulong clipboardId);
                reader.ReadValueSafe(out int page);

                // Always treat incoming page messages as the single clipboard/general page state.
                clipboardId = 0UL;

                // Clamped against this machine's own loaded pages. If a client has fewer page
                // files than the host, for example host page 9 and client maximum 6, it shows 6.
                int maxPage = Mathf.Max(1, GetMaxPageNumber());
                page = Mathf.Clamp(page, 1, maxPage);
                RememberAuthoritativePage(clipboardId, page);

                // Store the last server truth and apply it to every currently visible clipboard.
                PendingNetworkPages[clipboardId] = page;
                // Written under both the id and 0; since the id was just set to 0, both writes
                // land on the same key.
                PendingNetworkPages[0UL] = page;

                ApplyNetworkPage(clipboardId, page);
                // Forces a rescan next Update so textures and renderers reflect the new page at
                // once instead of after the interval.
                nextScanTime = 0f;

                if (DebugLogging.Value)
                    Log.LogInfo($"Received authoritative page state from {senderClientId}: clipboard={clipboardId}, page={page}");
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"OnReceivePageStateMessage failed: {e.Message}");
            }
        }

        /// <summary>
        /// Client side of a turn: sends a one-page request to the server and changes nothing
        /// locally. The page moves only when the server's state message comes back.
        /// </summary>
        private static void SendClientTurnRequest(GameObject clipboardObject, int delta)
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.IsServer)
                    return;

                float now = Time.realtimeSinceStartup;
                // Drops a repeat of the same direction within 0.08 s, since one key press can
                // reach both patched input paths. For example, +1 at t=10.00 and +1 at t=10.05
                // sends once, while -1 at t=10.05 still goes out.
                if (now - lastClientTurnRequestTime < 0.08f && delta == lastClientTurnRequestDelta)
                    return;

                lastClientTurnRequestTime = now;
                lastClientTurnRequestDelta = delta;

                // Makes sure the handlers are bound before sending, so the server's reply is not
                // missed on a freshly started manager.
                TryRegisterNetworkMessages();

                ulong clipboardId = 0UL;
                using (FastBufferWriter writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(clipboardId);
                    // Bounded again before writing, matching the server's own bounding.
                    int boundedDelta = delta < 0 ? -1 : 1;
                    writer.WriteValueSafe(boundedDelta);
                    nm.CustomMessagingManager.SendNamedMessage(PageTurnRequestMessageName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }

                if (DebugLogging.Value)
                    Log.LogInfo($"Client sent page turn request to server. clipboard={clipboardId}, delta={delta}");
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"SendClientTurnRequest failed: {e.Message}");
            }
        }

        /// <summary>
        /// Server turn: moves the stored page by exactly one and clamps it to the loaded range. It
        /// applies the result to all clipboards on the server, plays the flip sound, and optionally
        /// broadcasts. Callers pass 0 for the id, so every clipboard shares one stored page.
        /// </summary>
        private static void ApplyServerAuthoritativeTurn(Component clipboardComponent, object clipboardItem, int delta, bool broadcast, ulong clipboardId = 0UL)
        {
            try
            {
                if (clipboardComponent == null)
                    return;

                int maxPage = Mathf.Max(1, GetMaxPageNumber());
                if (maxPage <= 0)
                    return;

                // GetState is still called when a stored page exists, because it adds the state
                // component if the clipboard has none.
                ClipboardPageState state = GetState(clipboardComponent);
                // The clipboard's own extended page seeds the first turn only when nothing is
                // stored yet. For example, with no entry and state page 3, a +1 turn gives 4.
                if (!ServerAuthoritativePages.TryGetValue(clipboardId, out int current))
                    current = Mathf.Clamp(state.ExtendedCurrentPage > 0 ? state.ExtendedCurrentPage : 1, 1, maxPage);

                // At the ends the page stays put: page 7 of 7 with +1 clamps to 7, but the flip
                // sound still plays and the page is still broadcast.
                int next = Mathf.Clamp(current + (delta < 0 ? -1 : 1), 1, maxPage);
                RememberAuthoritativePage(clipboardId, next);
                // Applied locally before broadcasting, so the host shows the new page even if the
                // send fails.
                ApplyNetworkPage(clipboardId, next);

                if (DebugLogging.Value)
                    Log.LogInfo($"SERVER AUTH page turn {current} -> {next}; clipboard={clipboardId}; delta={delta}");

                TryPlayExtendedFlipSound(clipboardComponent);

                if (broadcast)
                    SendAuthoritativePageState(clipboardId, next);
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"ApplyServerAuthoritativeTurn failed: {e.Message}");
            }
        }

        /// <summary>
        /// Broadcasts the page to every connected client over ReliableSequenced delivery, so the
        /// messages arrive in the order they were sent.
        /// </summary>
        private static void SendAuthoritativePageState(ulong clipboardId, int page)
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null || !nm.IsServer)
                    return;

                // Clamps and remembers before sending, so the server's stored page always matches
                // what it broadcast.
                int maxPage = Mathf.Max(1, GetMaxPageNumber());
                page = Mathf.Clamp(page, 1, maxPage);
                RememberAuthoritativePage(clipboardId, page);
                using (FastBufferWriter writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(clipboardId);
                    writer.WriteValueSafe(page);
                    nm.CustomMessagingManager.SendNamedMessageToAll(PageStateMessageName, writer, NetworkDelivery.ReliableSequenced);
                }

                if (DebugLogging.Value)
                    Log.LogInfo($"Server broadcast authoritative page state. clipboard={clipboardId}, page={page}");
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"SendAuthoritativePageState failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns 0 for every object, so id comparisons elsewhere always match and every id-keyed
        /// dictionary effectively holds one shared page.
        /// </summary>
        private static ulong GetClipboardNetworkId(GameObject clipboardObject)
        {
            // One shared clipboard is enough for this mod, so do not use object IDs as sync keys.
            return 0UL;
        }

        /// <summary>
        /// True only for objects in a loaded, valid scene, which excludes prefab assets that
        /// FindObjectsOfTypeAll also returns.
        /// </summary>
        private static bool IsSceneInstance(Component component)
        {
            try
            {
                if (component == null || component.gameObject == null)
                    return false;

                // Scene is a struct, so reading it does not need a null check beyond the one
                // above.
                Scene s = component.gameObject.scene;
                return s.IsValid() && s.isLoaded;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds one clipboard object. It searches active typed instances first, then all typed
        /// instances including inactive ones, then any object named ClipboardManual in the active
        /// scene. With id 0 the first match in that order is returned.
        /// </summary>
        private static GameObject FindClipboardByNetworkId(ulong clipboardId)
        {
            // Holds the first candidate seen; the method returns it when nothing matched the id or
            // an exception cut the search short.
            GameObject fallback = null;

            try
            {
                // Preferred path: real typed ClipboardItem instance in the loaded scene.
                if (clipboardItemType != null)
                {
                    UnityEngine.Object[] found = FindObjectsOfType(clipboardItemType);
                    foreach (UnityEngine.Object obj in found)
                    {
                        Component component = obj as Component;
                        if (!IsSceneInstance(component))
                            continue;

                        if (fallback == null)
                            fallback = component.gameObject;

                        if (clipboardId == 0UL || GetClipboardNetworkId(component.gameObject) == clipboardId)
                            return component.gameObject;
                    }

                    // FindObjectsOfTypeAll also returns inactive objects, so a clipboard that is
                    // currently disabled can still be found.
                    UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(clipboardItemType);
                    foreach (UnityEngine.Object obj in all)
                    {
                        Component component = obj as Component;
                        if (!IsSceneInstance(component))
                            continue;

                        if (fallback == null)
                            fallback = component.gameObject;

                        if (clipboardId == 0UL || GetClipboardNetworkId(component.gameObject) == clipboardId)
                            return component.gameObject;
                    }
                }

                // Late-join fallback: some clients can miss the first matching typed object during the
                // exact scene/netcode spawn handshake. The hierarchy name is stable and vanilla.
                Scene active = SceneManager.GetActiveScene();
                // The name check is case-insensitive and includes inactive children, since
                // GetComponentsInChildren is called with true.
                foreach (GameObject root in active.GetRootGameObjects())
                {
                    Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                    foreach (Transform t in transforms)
                    {
                        if (t == null)
                            continue;

                        if (!string.Equals(t.name, "ClipboardManual", StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (fallback == null)
                            fallback = t.gameObject;

                        if (clipboardId == 0UL || GetClipboardNetworkId(t.gameObject) == clipboardId)
                            return t.gameObject;
                    }
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Adds an object only once, keyed by Unity instance id, because the three search passes
        /// can return the same object.
        /// </summary>
        private static void AddUniqueClipboardObject(List<GameObject> results, HashSet<int> seen, GameObject obj)
        {
            if (results == null || seen == null || obj == null)
                return;

            int id = obj.GetInstanceID();
            if (seen.Add(id))
                results.Add(obj);
        }

        /// <summary>
        /// Same three search passes as FindClipboardByNetworkId, but it collects every match
        /// without duplicates, so a network page can be applied to all clipboards at once.
        /// </summary>
        private static List<GameObject> FindAllClipboardObjects(ulong clipboardId)
        {
            List<GameObject> results = new List<GameObject>();
            HashSet<int> seen = new HashSet<int>();

            try
            {
                if (clipboardItemType != null)
                {
                    UnityEngine.Object[] found = FindObjectsOfType(clipboardItemType);
                    foreach (UnityEngine.Object obj in found)
                    {
                        Component component = obj as Component;
                        if (!IsSceneInstance(component))
                            continue;

                        if (clipboardId == 0UL || GetClipboardNetworkId(component.gameObject) == clipboardId)
                            AddUniqueClipboardObject(results, seen, component.gameObject);
                    }

                    UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(clipboardItemType);
                    foreach (UnityEngine.Object obj in all)
                    {
                        Component component = obj as Component;
                        if (!IsSceneInstance(component))
                            continue;

                        if (clipboardId == 0UL || GetClipboardNetworkId(component.gameObject) == clipboardId)
                            AddUniqueClipboardObject(results, seen, component.gameObject);
                    }
                }

                Scene active = SceneManager.GetActiveScene();
                foreach (GameObject root in active.GetRootGameObjects())
                {
                    Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                    foreach (Transform t in transforms)
                    {
                        if (t == null)
                            continue;

                        if (!string.Equals(t.name, "ClipboardManual", StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (clipboardId == 0UL || GetClipboardNetworkId(t.gameObject) == clipboardId)
                            AddUniqueClipboardObject(results, seen, t.gameObject);
                    }
                }
            }
            catch
            {
            }

            return results;
        }

        /// <summary>
        /// Sends the page to one client only. Used for replies to requests, the connect callback
        /// and late-join replays, so other clients are not sent extra messages.
        /// </summary>
        private static void SendAuthoritativePageStateToClient(ulong targetClientId, ulong clipboardId, int page)
        {
            try
            {
                if (!IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null || !nm.IsServer)
                    return;

                int maxPage = Mathf.Max(1, GetMaxPageNumber());
                page = Mathf.Clamp(page, 1, maxPage);
                // Remembering here means a reply sent to one client still updates the server's
                // stored page.
                RememberAuthoritativePage(clipboardId, page);

                using (FastBufferWriter writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteValueSafe(clipboardId);
                    writer.WriteValueSafe(page);
                    // SendNamedMessage with a client id, unlike SendNamedMessageToAll, reaches
                    // only that client.
                    nm.CustomMessagingManager.SendNamedMessage(PageStateMessageName, targetClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"SendAuthoritativePageStateToClient failed: {e.Message}");
            }
        }

        /// <summary>
        /// Applies a page to every clipboard found now, and stores it as pending so clipboards that
        /// appear later get it during a scan.
        /// </summary>
        private static void ApplyNetworkPage(ulong clipboardId, int page)
        {
            try
            {
                int maxPage = Mathf.Max(1, GetMaxPageNumber());
                page = Mathf.Clamp(page, 1, maxPage);
                // Stored before the search, so the page is kept even when no clipboard is found
                // yet.
                RememberAuthoritativePage(clipboardId, page);
                PendingNetworkPages[clipboardId] = page;
                PendingNetworkPages[0UL] = page;

                int applied = 0;
                List<GameObject> candidates = FindAllClipboardObjects(clipboardId);
                for (int i = 0; i < candidates.Count; i++)
                {
                    GameObject target = candidates[i];
                    if (target == null)
                        continue;

                    object clipboardItem = null;
                    if (clipboardItemType != null)
                        clipboardItem = target.GetComponent(clipboardItemType);

                    // The state component is created here rather than through GetState, so it is
                    // not first seeded from the raw vanilla page.
                    ClipboardPageState state = target.GetComponent<ClipboardPageState>();
                    if (state == null)
                        state = target.AddComponent<ClipboardPageState>();

                    ApplyAuthoritativePageToState(target, state, clipboardItem, page);
                    applied++;
                }

                // Zero targets is normal early in a late join; the logged message notes that the
                // page is kept for later.
                if (applied == 0 && DebugLogging != null && DebugLogging.Value)
                    Log.LogInfo($"Stored authoritative clipboard page for later. clipboard={clipboardId}, page={page}");

                // Forces the next Update to rescan so materials are redrawn right away.
                nextScanTime = 0f;
            }
            catch (Exception e)
            {
                if (DebugLogging != null && DebugLogging.Value)
                    Log.LogWarning($"ApplyNetworkPage failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns true when a remembered page existed and was written onto this clipboard.
        /// ApplyToClipboard uses the result to decide whether the raw page should drive the state
        /// instead.
        /// </summary>
        private static bool ApplyPendingNetworkPageIfNeeded(GameObject clipboardObject, ClipboardPageState state, object clipboardItem)
        {
            try
            {
                if (clipboardObject == null || state == null)
                    return false;

                ulong clipboardId = GetClipboardNetworkId(clipboardObject);
                if (!TryGetRememberedAuthoritativePage(clipboardId, out int page))
                    return false;

                ApplyAuthoritativePageToState(clipboardObject, state, clipboardItem, page);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lookup order: pending pages by id, then by 0; server pages by id, then by 0; then the
        /// global last-known page. Each result is clamped to the loaded range, and false with page
        /// 1 means nothing was ever remembered.
        /// </summary>
        private static bool TryGetRememberedAuthoritativePage(ulong clipboardId, out int page)
        {
            page = 1;

            try
            {
                // Each TryGetValue that misses sets page to 0 through its out argument, which is
                // why the final failure path sets page back to 1.
                if (PendingNetworkPages.TryGetValue(clipboardId, out page) || PendingNetworkPages.TryGetValue(0UL, out page))
                {
                    page = Mathf.Clamp(page, 1, Mathf.Max(1, GetMaxPageNumber()));
                    return true;
                }

                if (ServerAuthoritativePages.TryGetValue(clipboardId, out page) || ServerAuthoritativePages.TryGetValue(0UL, out page))
                {
                    page = Mathf.Clamp(page, 1, Mathf.Max(1, GetMaxPageNumber()));
                    return true;
                }

                if (hasKnownAuthoritativePage)
                {
                    page = Mathf.Clamp(lastKnownAuthoritativePage, 1, Mathf.Max(1, GetMaxPageNumber()));
                    return true;
                }
            }
            catch
            {
            }

            page = 1;
            return false;
        }

        /// <summary>
        /// Writes one page onto one clipboard. It sets the extended page, picks the raw slot,
        /// writes it to the vanilla field and asks the video controller to refresh.
        /// </summary>
        private static void ApplyAuthoritativePageToState(GameObject clipboardObject, ClipboardPageState state, object clipboardItem, int page)
        {
            if (state == null)
                return;

            int maxPage = Mathf.Max(1, GetMaxPageNumber());
            page = Mathf.Clamp(page, 1, maxPage);
            // With no object, the id falls back to 0, which is the same key GetClipboardNetworkId
            // returns.
            ulong clipboardId = clipboardObject != null ? GetClipboardNetworkId(clipboardObject) : 0UL;
            RememberAuthoritativePage(clipboardId, page);

            state.ExtendedCurrentPage = page;
            // Past page four the raw field is pinned to the configured current slot; otherwise the
            // page maps straight to its slot. For example, page 9 with the default slot gives 4,
            // and page 3 gives 3.
            int raw = page > 4 ? Mathf.Clamp(ExtendedCurrentRawSlot.Value, 1, 4) : ToVanillaRawPage(page);
            state.LastRawPage = raw;
            // Stamps SuppressRawSyncUntil 2.5 s ahead, longer than the 0.35 s used for local
            // turns.
            state.SuppressRawSyncUntil = Time.realtimeSinceStartup + 2.50f;

            if (clipboardItem != null)
                WriteCurrentClipboardPage(clipboardItem, raw);

            if (clipboardObject != null)
            {
                ClipboardPageVideoController controller = clipboardObject.GetComponent<ClipboardPageVideoController>();
                if (controller != null)
                    controller.ForceRefreshSoon();
            }
        }

        /// <summary>
        /// Destroys the old image textures and clears the list first, so a reload never leaves
        /// stale entries or textures behind. The first candidate folder that exists and holds at
        /// least one page wins.
        /// </summary>
        private static void LoadPages()
        {
            CleanupLoadedImages();
            Pages.Clear();
            ActiveFolder = string.Empty;

            foreach (string folder in GetCandidateFolders())
            {
                if (!Directory.Exists(folder))
                    continue;

                // A folder that exists but yields no pages is passed over, and the search
                // continues with the next candidate.
                int loaded = LoadPagesFromFolder(folder);
                if (loaded > 0)
                {
                    ActiveFolder = folder;
                    Log.LogInfo($"Loaded {loaded} clipboard page file(s) from: {folder}");
                    return;
                }
            }

            // No folder yielded pages: create the first candidate so the user has a place to put
            // files, then warn. Pages stays empty, which makes every patch pass through to
            // vanilla.
            string firstFolder = GetCandidateFolders().FirstOrDefault();
            if (!string.IsNullOrEmpty(firstFolder))
            {
                try
                {
                    Directory.CreateDirectory(firstFolder);
                }
                catch
                {
                }

                Log.LogWarning($"No page files found. Put page1.png/page1.mp4, page2.png/page2.mp4, etc. in: {firstFolder}");
            }
        }

        /// <summary>
        /// Candidate order: beside this DLL when preferred, then the BepInEx plugins, config and
        /// root folders, all using the sanitized name.
        /// </summary>
        private static List<string> GetCandidateFolders()
        {
            string folderName = SanitizeFolderName(FolderName != null ? FolderName.Value : PluginName);
            List<string> candidates = new List<string>();

            try
            {
                // Any failure to get the assembly location only drops the DLL-side candidate.
                string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if ((PreferDllFolder == null || PreferDllFolder.Value) && !string.IsNullOrEmpty(dllDir))
                    candidates.Add(Path.Combine(dllDir, folderName));
            }
            catch
            {
            }

            candidates.Add(Path.Combine(Paths.PluginPath, folderName));
            candidates.Add(Path.Combine(Paths.ConfigPath, folderName));
            candidates.Add(Path.Combine(Paths.BepInExRootPath, folderName));

            // Paths that differ only by case count as one. For example, a DLL placed directly in
            // the plugins folder produces the same path as the plugins candidate.
            return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Makes the configured name usable as a single folder name. For example, " My/Pages "
        /// becomes "My_Pages", and an empty or whitespace name falls back to the plugin name.
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                name = PluginName;

            name = name.Trim().Replace("/", "_").Replace("\\", "_");
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            return name;
        }

        /// <summary>
        /// Checks page1 upward for a PNG or MP4 and returns how many entries were added. Video
        /// entries only record the path; image entries decode their texture now.
        /// </summary>
        private static int LoadPagesFromFolder(string folder)
        {
            int loaded = 0;
            // The scan limit is clamped to 1..9999, so a setting of 0 still checks page1.
            int max = Mathf.Clamp(MaxPagesToScan.Value, 1, 9999);

            for (int page = 1; page <= max; page++)
            {
                string pngPath = Path.Combine(folder, $"page{page}.png");
                string mp4Path = Path.Combine(folder, $"page{page}.mp4");

                bool hasPng = File.Exists(pngPath);
                bool hasMp4 = File.Exists(mp4Path);

                if (!hasPng && !hasMp4)
                {
                    // Gaps are skipped until something has loaded. For example, files page2 and
                    // page3 with page4 missing load pages 2 and 3 and stop at 4. With the stop
                    // rule off, page6 would also load and GetMaxPageNumber would return 6.
                    if (StopAtFirstMissingPage.Value && loaded > 0)
                        break;

                    continue;
                }

                // MP4 wins when the preference is on or unset, or when there is no PNG. With the
                // preference off and both files present, the PNG is used.
                if (hasMp4 && (PreferMp4OverPng == null || PreferMp4OverPng.Value || !hasPng))
                {
                    Pages[page] = new PageMedia
                    {
                        PageNumber = page,
                        FilePath = mp4Path,
                        MediaType = PageMediaType.Video
                    };

                    loaded++;
                    continue;
                }

                // A PNG that fails to decode is left out and not counted, and the stop rule does
                // not fire for it, since the loop only stops on missing files.
                if (hasPng)
                {
                    PageMedia imagePage = CreateImagePage(page, pngPath);
                    if (imagePage != null)
                    {
                        Pages[page] = imagePage;
                        loaded++;
                    }
                }
            }

            return loaded;
        }

        /// <summary>
        /// Reads the PNG bytes and decodes them into a new RGBA32 texture without mipmaps. It
        /// returns null, after destroying the texture, when decoding fails.
        /// </summary>
        private static PageMedia CreateImagePage(int page, string path)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);

                // PNG textures may use alpha depending on the artwork/manual layout.
                // Keep the texture as RGBA32 so transparent parts of your clipboard pages stay transparent.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image's own
                // dimensions.
                tex.name = $"TutorialClipboardPages_page{page}";
                tex.wrapMode = TextureWrapMode.Clamp;
                // Point filtering and no anisotropy show the page pixels unsmoothed at any viewing
                // angle.
                tex.filterMode = FilterMode.Point;
                tex.anisoLevel = 0;

                // markNonReadable false keeps a CPU-side copy of the pixels alongside the GPU
                // texture.
                if (!ImageConversion.LoadImage(tex, data, markNonReadable: false))
                {
                    // Destroying here frees the texture that was already created, since nothing
                    // else refers to it once null is returned.
                    UnityEngine.Object.Destroy(tex);
                    Log.LogWarning($"Failed to load image: {path}");
                    return null;
                }

                return new PageMedia
                {
                    PageNumber = page,
                    FilePath = path,
                    MediaType = PageMediaType.Image,
                    Texture = tex
                };
            }
            catch (Exception e)
            {
                Log.LogWarning($"Failed loading {path}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Destroys only image textures, which this class created. Video render textures come from
        /// the video controller and are left alone. The dictionary is not cleared here; LoadPages
        /// clears it next.
        /// </summary>
        private static void CleanupLoadedImages()
        {
            foreach (PageMedia page in Pages.Values)
            {
                try
                {
                    if (page.MediaType == PageMediaType.Image && page.Texture != null)
                        UnityEngine.Object.Destroy(page.Texture);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Rescan pass that runs on the interval in Update. It finds every clipboard in the same
        /// three ways as the search helpers and applies pages and renderer visibility to each one
        /// once.
        /// </summary>
        private static void ApplyToAllClipboards()
        {
            if (Pages.Count == 0)
                return;

            try
            {
                // Holds the GameObject instance ids already handled, so an object found by more
                // than one pass is processed only once per scan.
                HashSet<int> doneIds = new HashSet<int>();

                if (clipboardItemType != null)
                {
                    UnityEngine.Object[] found = FindObjectsOfType(clipboardItemType);
                    foreach (UnityEngine.Object obj in found)
                    {
                        Component component = obj as Component;
                        if (!IsSceneInstance(component))
                            continue;

                        int id = component.gameObject.GetInstanceID();
                        if (!doneIds.Add(id))
                            continue;

                        ApplyToClipboard(component.gameObject, obj);
                    }

                    // The second pass adds inactive scene instances; prefab assets are dropped by
                    // IsSceneInstance.
                    UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(clipboardItemType);
                    foreach (UnityEngine.Object obj in all)
                    {
                        Component component = obj as Component;
                        if (!IsSceneInstance(component))
                            continue;

                        int id = component.gameObject.GetInstanceID();
                        if (!doneIds.Add(id))
                            continue;

                        ApplyToClipboard(component.gameObject, obj);
                    }
                }

                // Late-join fallback: catch loaded clipboard roots even when the typed ClipboardItem
                // object exists but is temporarily missed by FindObjectsOfType during Netcode spawn.
                Scene active = SceneManager.GetActiveScene();
                // Name-only matches may lack the typed component; they still get textures, while
                // raw-page reads and writes then fall back to defaults.
                foreach (GameObject root in active.GetRootGameObjects())
                {
                    Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                    foreach (Transform t in transforms)
                    {
                        if (t == null)
                            continue;

                        if (!string.Equals(t.name, "ClipboardManual", StringComparison.OrdinalIgnoreCase))
                            continue;

                        int id = t.gameObject.GetInstanceID();
                        if (!doneIds.Add(id))
                            continue;

                        object clipboardItem = null;
                        if (clipboardItemType != null)
                            clipboardItem = t.GetComponent(clipboardItemType);

                        ApplyToClipboard(t.gameObject, clipboardItem);
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLogging.Value)
                    Log.LogWarning($"ApplyToAllClipboards failed: {e.Message}");
            }
        }

        /// <summary>
        /// Per-clipboard update. It settles the extended page from the network or the raw field,
        /// pins the raw slot when past page four, then decides for each Manual material which page
        /// texture it shows and whether its renderer is enabled.
        /// </summary>
        private static void ApplyToClipboard(GameObject clipboardObject, object clipboardItem)
        {
            if (clipboardObject == null)
                return;

            ClipboardPageState state = clipboardObject.GetComponent<ClipboardPageState>();
            if (state == null)
                state = clipboardObject.AddComponent<ClipboardPageState>();

            // In network mode a remembered server page takes precedence, and the raw field is not
            // consulted at all.
            bool appliedPendingNetworkPage = false;
            if (IsNetworkAuthoritativeActive())
                appliedPendingNetworkPage = ApplyPendingNetworkPageIfNeeded(clipboardObject, state, clipboardItem);

            if (!appliedPendingNetworkPage)
            {
                // Outside network mode, and in network mode before any page is known, the raw
                // field drives the state first. The second call still applies a remembered page if
                // one exists, even when network sync is off.
                state.SyncFromRaw(clipboardItem, true);
                ApplyPendingNetworkPageIfNeeded(clipboardObject, state, clipboardItem);
            }

            // Clipboard pages are shared, but page data can replicate after the late joiner
            // already sees the clipboard. Re-ask for the latest page when this clipboard is
            // encountered on a client, instead of waiting for the next periodic heartbeat.
            RequestPageStateWhenClipboardIsSeenOnClient(clipboardObject);

            // Rewrites the pinned raw slot on every scan past page four, which keeps the vanilla
            // field from drifting to another Manual slot.
            if (EnableExtendedPages.Value && state.ExtendedCurrentPage > 4 && clipboardItem != null)
            {
                int forced = Mathf.Clamp(ExtendedCurrentRawSlot.Value, 1, 4);
                WriteCurrentClipboardPage(clipboardItem, forced);
                state.LastRawPage = forced;
            }

            ClipboardPageVideoController videoController = clipboardObject.GetComponent<ClipboardPageVideoController>();
            if (videoController == null)
                videoController = clipboardObject.AddComponent<ClipboardPageVideoController>();

            // The controller receives the raw item and the state each scan before it builds its
            // videos, since both can change between scans.
            videoController.ClipboardItem = clipboardItem;
            videoController.State = state;
            videoController.EnsurePageVideos();

            bool extended = EnableExtendedPages.Value && state.ExtendedCurrentPage > 4;
            // A null setting counts as false, which keeps all neighbour slots in use.
            bool hideNeighbors = HidePreviousAndNextPageParts != null && HidePreviousAndNextPageParts.Value;

            // Hide the clipboard page objects while the clipboard is pocketed.
            // Vanilla keeps the ClipboardManual object alive even when it is not held,
            // so hiding its renderers then prevents it appearing mid-air.
            bool showClipboardPageRenderers = ShouldShowClipboardPageRenderers(clipboardObject, clipboardItem);

            // The slot that shows the current page. For example, past page four it is the
            // configured slot (default 4); on page 3 in vanilla range it is ToVanillaRawPage(3) =
            // 3.
            int currentSlot = extended ? Mathf.Clamp(ExtendedCurrentRawSlot.Value, 1, 4) : ToVanillaRawPage(state.ExtendedCurrentPage);
            // The previous and next slots are used only in extended mode with neighbours shown.
            int previousSlot = Mathf.Clamp(ExtendedPreviousRawSlot.Value, 1, 4);
            int nextSlot = Mathf.Clamp(ExtendedNextRawSlot.Value, 1, 4);

            // Includes inactive children, so hidden page renderers are still retextured and can be
            // enabled again.
            Renderer[] renderers = clipboardObject.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;

                // Both properties return an array; the edited array is assigned back below, since
                // changing its elements alone does not reach the renderer.
                Material[] mats = CloneMaterials.Value ? renderer.materials : renderer.sharedMaterials;
                if (mats == null || mats.Length == 0)
                    continue;

                bool rendererChanged = false;
                bool rendererHasManual = false;
                // The starting value is true only in plain vanilla mode with neighbours shown. In
                // the other modes a renderer becomes visible only when one of its materials is
                // picked for a page.
                bool rendererShouldBeVisible = showClipboardPageRenderers && !extended && !hideNeighbors;

                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null)
                        continue;

                    // Materials that are not Manual1 to Manual4 are left untouched, and do not
                    // make their renderer count as a page renderer.
                    int manualSlot = GetManualSlotForMaterial(mat);
                    if (manualSlot < 1 || manualSlot > 4)
                        continue;

                    rendererHasManual = true;

                    int pageToShow = -1;

                    // Current-only mode: only the current slot gets a texture. Past page four it
                    // shows the extended page, and within 1..4 the slot shows its own page number.
                    if (hideNeighbors)
                    {
                        if (manualSlot != currentSlot)
                            continue;

                        // Visibility is set here, before the texture check below, so a current
                        // slot whose page has no texture still leaves its renderer enabled.
                        pageToShow = extended ? state.ExtendedCurrentPage : manualSlot;
                        rendererShouldBeVisible = showClipboardPageRenderers;
                    }
                    else if (extended)
                    {
                        // Example with seven pages, current page 6 and slots 2/4/3: Manual4 shows
                        // page 6, Manual2 page 5, Manual3 page 7, and Manual1 is skipped. On page
                        // 7, Manual3 finds no next page and is skipped too.
                        int maxPage = GetMaxPageNumber();

                        if (manualSlot == currentSlot)
                        {
                            pageToShow = state.ExtendedCurrentPage;
                            rendererShouldBeVisible = showClipboardPageRenderers;
                        }
                        else if (manualSlot == previousSlot && state.ExtendedCurrentPage > 1)
                        {
                            // The bounds checks stop the previous slot on page 1 and the next slot
                            // on the last page from asking for pages that do not exist.
                            pageToShow = state.ExtendedCurrentPage - 1;
                            rendererShouldBeVisible = showClipboardPageRenderers;
                        }
                        else if (manualSlot == nextSlot && state.ExtendedCurrentPage < maxPage)
                        {
                            pageToShow = state.ExtendedCurrentPage + 1;
                            rendererShouldBeVisible = showClipboardPageRenderers;
                        }
                        else
                        {
                            // Slots with no role in extended mode keep their old texture. Their
                            // renderer stays hidden unless another material on it was picked.
                            continue;
                        }
                    }
                    else
                    {
                        // Plain vanilla mode: each Manual slot shows the custom page with the same
                        // number.
                        pageToShow = manualSlot;
                        rendererShouldBeVisible = showClipboardPageRenderers;
                    }

                    // A page number with no loaded file, such as a gap, or a video whose render
                    // texture is not ready, yields null and leaves the material as it was.
                    Texture texture = GetTextureForPage(videoController, pageToShow);
                    if (texture == null)
                        continue;

                    ApplyTextureToMaterial(mat, texture);
                    rendererChanged = true;

                    if (DebugLogging.Value)
                    {
                        string mode = hideNeighbors ? (extended ? "EXT-CURRENT-ONLY" : "VANILLA-CURRENT-ONLY") : (extended ? "EXT-TRIPLE" : "VANILLA");
                        Log.LogInfo($"{mode}: Manual{manualSlot} -> page{pageToShow}; renderer={renderer.name}; material={CleanMaterialName(mat.name)}; ext={state.ExtendedCurrentPage}; prevSlot={previousSlot}; currentSlot={currentSlot}; nextSlot={nextSlot}");
                    }
                }

                // Written back only when something changed, which avoids reassigning materials on
                // every scan.
                if (rendererChanged)
                {
                    if (CloneMaterials.Value)
                        renderer.materials = mats;
                    else
                        renderer.sharedMaterials = mats;
                }

                // Only renderers carrying a Manual material are shown or hidden; the clipboard's
                // other parts keep their own state.
                if (rendererHasManual)
                {
                    try
                    {
                        renderer.enabled = showClipboardPageRenderers && rendererShouldBeVisible;
                    }
                    catch
                    {
                    }
                }
            }

            // Called after the renderers are updated, with the state settled for this scan.
            videoController.UpdatePlaybackState();
        }

        /// <summary>
        /// Client side: asks the server for the page when a clipboard is seen during a scan. The
        /// shared timer limits this to one request every 0.75 s however many clipboards are
        /// scanned.
        /// </summary>
        private static void RequestPageStateWhenClipboardIsSeenOnClient(GameObject clipboardObject)
        {
            try
            {
                if (clipboardObject == null || !IsNetworkAuthoritativeActive())
                    return;

                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.IsServer)
                    return;

                // This runs every ~0.2s while scanning clipboards. A cooldown keeps it from
                // spamming, but it catches the "my friend joined after we turned the page"
                // case immediately when the object is seen.
                if (Time.realtimeSinceStartup >= nextClientStateRequestTime)
                {
                    // Writing the shared timer also delays the 1.25 s heartbeat, so the two
                    // request paths never send in the same window.
                    nextClientStateRequestTime = Time.realtimeSinceStartup + 0.75f;
                    SendClientPageStateRequest(GetClipboardNetworkId(clipboardObject));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hides the page renderers only when the item's isPocketed member can be read and is true.
        /// No item, an unreadable member or an exception all leave the pages shown.
        /// </summary>
        private static bool ShouldShowClipboardPageRenderers(GameObject clipboardObject, object clipboardItem)
        {
            try
            {
                object target = clipboardItem;
                if (target == null && clipboardObject != null && grabbableObjectType != null)
                    target = clipboardObject.GetComponent(grabbableObjectType);

                // A name-only object without a grabbable component counts as not pocketed.
                if (target == null)
                    return true;

                if (TryReadBoolMember(target, "isPocketed", out bool isPocketed) && isPocketed)
                    return false;

                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Reads a bool field or, failing that, a non-indexed bool property by name, including
        /// non-public members. Members of any other type are ignored, and the method then returns
        /// false.
        /// </summary>
        private static bool TryReadBoolMember(object instance, string memberName, out bool value)
        {
            value = false;

            try
            {
                if (instance == null || string.IsNullOrEmpty(memberName))
                    return false;

                Type type = instance.GetType();

                FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool))
                {
                    value = (bool)field.GetValue(instance);
                    return true;
                }

                PropertyInfo prop = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // Indexed properties are excluded because GetValue with null arguments cannot read
                // them.
                if (prop != null && prop.PropertyType == typeof(bool) && prop.GetIndexParameters().Length == 0)
                {
                    value = (bool)prop.GetValue(instance, null);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Images return their loaded texture; videos ask the clipboard's controller for a render
        /// texture. Missing pages give null.
        /// </summary>
        private static Texture GetTextureForPage(ClipboardPageVideoController controller, int pageNumber)
        {
            if (!Pages.TryGetValue(pageNumber, out PageMedia page) || page == null)
                return null;

            if (page.MediaType == PageMediaType.Image)
                return page.Texture;

            return controller != null ? controller.GetRenderTextureForPage(pageNumber) : null;
        }

        /// <summary>
        /// Maps a material to its vanilla slot by name, ignoring case and the Unity instance
        /// suffix. For example, "Manual3 (Instance)" gives 3, and any other name gives -1.
        /// </summary>
        private static int GetManualSlotForMaterial(Material mat)
        {
            string matName = CleanMaterialName(mat.name);

            if (matName.Equals("Manual1", StringComparison.OrdinalIgnoreCase)) return 1;
            if (matName.Equals("Manual2", StringComparison.OrdinalIgnoreCase)) return 2;
            if (matName.Equals("Manual3", StringComparison.OrdinalIgnoreCase)) return 3;
            if (matName.Equals("Manual4", StringComparison.OrdinalIgnoreCase)) return 4;

            return -1;
        }

        /// <summary>
        /// Sets the texture under every common main-texture property that the material has, so the
        /// page shows whichever shader the material uses.
        /// </summary>
        private static void ApplyTextureToMaterial(Material mat, Texture texture)
        {
            if (mat == null || texture == null)
                return;

            try
            {
                // Kept in its own try, so a shader without a main texture still gets the named
                // properties below.
                mat.mainTexture = texture;
            }
            catch
            {
            }

            try
            {
                // Each property is checked with HasProperty first, so a shader missing one is
                // simply skipped.
                if (mat.HasProperty("_MainTex"))
                    mat.SetTexture("_MainTex", texture);

                if (mat.HasProperty("_BaseMap"))
                    mat.SetTexture("_BaseMap", texture);

                if (mat.HasProperty("_BaseColorMap"))
                    mat.SetTexture("_BaseColorMap", texture);

                if (mat.HasProperty("_EmissiveColorMap"))
                    mat.SetTexture("_EmissiveColorMap", texture);

                // Tints are set to white so the material's colour does not tint the page image.
                if (mat.HasProperty("_Color"))
                    mat.SetColor("_Color", Color.white);

                if (mat.HasProperty("_BaseColor"))
                    mat.SetColor("_BaseColor", Color.white);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unity appends " (Instance)" to materials cloned through renderer.materials. This strips
        /// it, so cloned and shared materials match the same Manual names.
        /// </summary>
        private static string CleanMaterialName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            name = name.Replace(" (Instance)", string.Empty);
            return name.Trim();
        }

        /// <summary>
        /// Maps the setting text to a VideoAspectRatio, ignoring case and surrounding spaces. For
        /// example, " Vertical " gives FitVertically, and an unknown or null value gives FitInside.
        /// </summary>
        internal static VideoAspectRatio ParseVideoAspect(string value)
        {
            string v = (value ?? "FitInside").Trim().ToLowerInvariant();

            switch (v)
            {
                case "stretch":
                case "stretchtofill":
                    return VideoAspectRatio.Stretch;
                case "fitvertically":
                case "vertical":
                    return VideoAspectRatio.FitVertically;
                case "fithorizontally":
                case "horizontal":
                    return VideoAspectRatio.FitHorizontally;
                case "noscaling":
                case "no-scaling":
                case "none":
                    return VideoAspectRatio.NoScaling;
                default:
                    return VideoAspectRatio.FitInside;
            }
        }

        /// <summary>
        /// Turns an absolute file path into a file URI. A path the Uri constructor rejects, such as
        /// a relative one, is returned unchanged.
        /// </summary>
        internal static string ToVideoUrl(string path)
        {
            try
            {
                return new Uri(path).AbsoluteUri;
            }
            catch
            {
                return path;
            }
        }
    }
}
