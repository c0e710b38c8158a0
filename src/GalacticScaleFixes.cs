/*
 * Harmony patches that correct GalacticScale and game behaviour in several areas. ProcessGalaxy
 * holds the planet processing lock while it runs, and replacement Scan and ScanPlanetGS loops take
 * that same lock for each pass, so a galaxy is never rebuilt while a planet is being scanned.
 * Transpilers route theme materials, textures and cubemaps through Own, and a GSSettings.Reset
 * prefix destroys the ones held by themes that are no longer registered. Other patches defer
 * star-map rebuilds until the mouse is released, block star-map clicks on UI controls, scale the
 * blueprint flattening threshold to planet radius, and repair the local planet surface after load
 * events and every 120 player ticks.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using GalacticScale;

namespace GalacticScalePatch
{
    /// <summary>
    /// Corrects defects in GalacticScale. AlreadyFixed reports whether the loaded
    /// GalacticScale already contains the corrected scan handling.
    /// </summary>
    public static class GalacticScaleFixes
    {
        /// <summary>
        /// Set by the scan loop when a scan runs out of memory and cleared only by the
        /// Modeler.Reset postfix. While it is set, each scan pass empties the request queue. It is
        /// volatile so the scan thread sees a reset made from another thread.
        /// </summary>
        private static volatile bool scanMemoryExhausted;

        /// <summary>
        /// Reflection with AccessTools.all finds the method whatever its visibility, so the result
        /// is true as soon as Modeler declares any member method with this name.
        /// </summary>
        public static bool AlreadyFixed()
        {
            return typeof(Modeler).GetMethod("CancelPendingScans", AccessTools.all) != null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GS2), nameof(GS2.ProcessGalaxy))]
        private static void LockGeneration(out bool __state)
        {
            // Starts false so the finalizer only releases the lock when Monitor.Enter actually set
            // the flag after acquiring it.
            __state = false;

            // Holding planetProcessingLock for the whole generation makes the scan loop wait,
            // because that loop takes the same lock for each pass.
            Monitor.Enter(PlanetModelingManager.planetProcessingLock, ref __state);

            // Resetting the modeler also triggers AfterReset, which lets scanning resume after an
            // earlier out-of-memory stop.
            GalacticScale.Modeler.Reset();
            // The system display state is cleared so that a star from the previous galaxy is not
            // kept as the viewed star.
            SystemDisplay.inSystemDisplay = false;
            SystemDisplay.viewStar = null;
            SystemDisplay.systemLabelsHidden = false;
            SystemDisplay.altWasDown = false;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(GS2), nameof(GS2.ProcessGalaxy))]
        private static Exception UnlockGeneration(bool __state, Exception __exception)
        {
            // The finalizer runs whether or not ProcessGalaxy threw. Returning __exception passes
            // the original exception, or null, through unchanged.
            if (__state) Monitor.Exit(PlanetModelingManager.planetProcessingLock);
            return __exception;
        }

        private static void CancelPendingScans()
        {
            // Uses the same queue lock that Scan uses when it dequeues. Each drained planet gets
            // scanning cleared, so it can be requested again later.
            lock (PlanetModelingManager.scnPlanetReqList)
            {
                while (PlanetModelingManager.scnPlanetReqList.Count > 0)
                    PlanetModelingManager.scnPlanetReqList.Dequeue().scanning = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Modeler), nameof(Modeler.Reset))]
        private static void AfterReset()
        {
            scanMemoryExhausted = false;
        }

        /// <summary>
        /// Preserves the original loop but ensures exceptional control flow clears the
        /// state flag and settles an abandoned planet reservation.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Modeler), nameof(Modeler.Scan))]
        private static bool Scan()
        {
            // The thread reference is captured once. If planetScanThread is later replaced, this
            // loop notices the mismatch and stops, leaving the new thread as the only scanner.
            Thread thread;
            lock (PlanetModelingManager.planetProcessingLock)
                thread = PlanetModelingManager.planetScanThread;

            // The loop only leaves through the two returns below. Returning false from the prefix
            // means the original Modeler.Scan never runs.
            while (true)
            {
                PlanetData planet = null;

                // The whole pass runs under this lock, including the scan itself, so
                // LockGeneration blocks until the current planet has finished.
                lock (PlanetModelingManager.planetProcessingLock)
                {
                    lock (PlanetModelingManager.planetScanThreadFlagLock)
                    {
                        if (!ReferenceEquals(thread, PlanetModelingManager.planetScanThread))
                        {
                            GS2.Log("End due to planetCalculateThread mismatch");
                            return false;
                        }

                        // Any flag other than Running ends the loop and records Ended, so whatever
                        // is waiting on the flag can see that the thread has stopped.
                        if (PlanetModelingManager.planetScanThreadFlag != PlanetModelingManager.ThreadFlag.Running)
                        {
                            GS2.Log("ThreadFlag: Ending => Ended");
                            PlanetModelingManager.planetScanThreadFlag = PlanetModelingManager.ThreadFlag.Ended;
                            return false;
                        }
                    }

                    // After an out-of-memory error, every request is discarded on every pass until
                    // the next Modeler.Reset.
                    if (scanMemoryExhausted) CancelPendingScans();

                    lock (PlanetModelingManager.scnPlanetReqList)
                    {
                        if (PlanetModelingManager.scnPlanetReqList.Count > 0)
                            planet = PlanetModelingManager.scnPlanetReqList.Dequeue();
                    }

                    // A planet that is currently being loaded is not scanned here. Its request is
                    // dropped and its scanning flag cleared.
                    if (planet != null && planet.loading)
                    {
                        planet.scanning = false;
                        planet = null;
                    }

                    if (planet != null)
                    {
                        GalacticScale.Modeler.processing.Add(planet);
                        // Records whether raw data existed before this scan, so the error path
                        // only frees data that this scan created.
                        bool hadData = planet.data != null;
                        bool scanned = false;
                        try
                        {
                            scanned = GalacticScale.Modeler.ScanPlanetGS(planet);
                        }
                        catch (Exception ex)
                        {
                            // Only the first error is kept. The lock keeps the null-or-empty check
                            // and the assignment together.
                            lock (scanErrorLock)
                            {
                                if (string.IsNullOrEmpty(PlanetModelingManager.planetScanThreadError))
                                    PlanetModelingManager.planetScanThreadError = ex.ToString();
                            }
                            if (ex is OutOfMemoryException)
                            {
                                scanMemoryExhausted = true;
                                CancelPendingScans();
                            }
                            GS2.Warn($"Error during calculating planet {planet.name}: {ex}");
                            // Partial data is freed for planets other than the local one.
                            // ScanPlanetGS's own finally has usually freed it already, in which
                            // case data is null here.
                            if (planet != GameMain.localPlanet && !hadData && planet.data != null)
                                GalacticScale.Modeler.FreeScanData(planet);
                            planet.scanned = false;
                            GalacticScale.Modeler.processing.Remove(planet);
                        }
                        finally
                        {
                            // The finally runs on both paths. Scanned becomes true only when the
                            // scan succeeded and the UI is not returning to the main menu; a
                            // missing UIRoot counts as not returning.
                            planet.scanning = false;
                            UIRoot root = UIRoot.instance;
                            planet.scanned = scanned && (root == null || !root.backToMainMenu);
                            // The catch block may already have removed the planet, so removal is
                            // guarded by Contains.
                            if (GalacticScale.Modeler.processing.Contains(planet))
                                GalacticScale.Modeler.processing.Remove(planet);
                        }
                    }

                }

                // The sleep happens outside the lock, which gives generation a chance to take it
                // between passes. It waits 50 ms when the queue was empty and 2 ms after handling
                // a planet.
                Thread.Sleep(planet == null ? 50 : 2);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Modeler), nameof(Modeler.ScanPlanetGS))]
        private static bool ScanPlanetGS(PlanetData calcPlanet, ref bool __result)
        {
            // The default result is false. The prefix always returns false, so this method
            // replaces the original ScanPlanetGS completely.
            __result = false;

            //get the correct planetalgorithm...
            PlanetAlgorithm algorithm = PlanetModelingManager.Algorithm(calcPlanet);
            // With no usable algorithm the result stays false and NotifyScanEnded is not called.
            if (algorithm == null || algorithm is GalacticScale.NullAlgorithm)
                return false;

            bool alreadyGenerated = calcPlanet.data != null;
            // A planet that already has raw data is not regenerated. Only its vein summary is
            // built if it is missing, and then the scan is reported as finished.
            if (alreadyGenerated)
            {
                if (calcPlanet.veinGroups == null || calcPlanet.veinGroups.Length == 0)
                    calcPlanet.SummarizeVeinGroups();
                calcPlanet.NotifyScanEnded();
                __result = true;
                return false;
            }

            GS2.Log("Scanning " + calcPlanet.name + ((algorithm is GalacticScale.GS2PlanetAlgorithm) ? " (GS)" : ""));
            var sw = new HighStopwatch();
            sw.Begin();

            try
            {
                // Raw data is built at the planet's own precision, then the mod data, vertices and
                // aux data are prepared before the terrain is generated.
                calcPlanet.data = new PlanetRawData(calcPlanet.precision);
                calcPlanet.modData = calcPlanet.data.InitModData(calcPlanet.modData);
                calcPlanet.data.CalcVerts();
                calcPlanet.aux = new PlanetAuxData(calcPlanet);

                try
                {
                    algorithm.GenerateTerrain(calcPlanet.mod_x, calcPlanet.mod_y);
                }
                catch (Exception ex)
                {
                    // The failure is logged with the planet and algorithm, then rethrown so that
                    // Scan's catch records it.
                    GalacticScale.Modeler.LogTerrainGenerationFailure(calcPlanet, algorithm, ex);
                    throw;
                }

                algorithm.CalcWaterPercent();
                // Each duration is read and then the stopwatch is restarted, so terrainSeconds,
                // vegetablesSeconds and veinsSeconds are per-phase times.
                double terrainSeconds = sw.duration;
                sw.Begin();
                calcPlanet.data.vegeCursor = 1;
                // Gas giants skip vegetables and veins, but they still get a vein summary and
                // birth points below.
                if (calcPlanet.type != EPlanetType.Gas)
                    algorithm.GenerateVegetables();
                double vegetablesSeconds = sw.duration;
                sw.Begin();
                calcPlanet.data.veinCursor = 1;
                if (calcPlanet.type != EPlanetType.Gas)
                    algorithm.GenerateVeins();
                calcPlanet.SummarizeVeinGroups();
                calcPlanet.GenBirthPoints();
                double veinsSeconds = sw.duration;

                // Timings are appended only when the log list exists, and under that list's lock.
                if (PlanetModelingManager.planetScanThreadLogs != null)
                    lock (PlanetModelingManager.planetScanThreadLogs) PlanetModelingManager.planetScanThreadLogs.Add($"[Terrain]:{terrainSeconds:F3}s [Vegetables]:{vegetablesSeconds:F3}s [Veins]:{veinsSeconds:F3}s  Planet: {calcPlanet.displayName}");

            }
            finally
            {
                // The finally runs on success as well as on failure, so a non-local planet keeps
                // only what was derived during the scan (vein groups, birth points) and loses its
                // raw and aux data. Data that existed before the call is never freed here.
                if (calcPlanet != GameMain.localPlanet && !alreadyGenerated && calcPlanet.data != null)
                {
                    calcPlanet.data.Free();
                    calcPlanet.data = null;
                    if (calcPlanet.aux != null)
                    {
                        calcPlanet.aux.Free();
                        calcPlanet.aux = null;
                    }
                }
            }

            GS2.Log("Finished calculating planet " + calcPlanet.name);

            calcPlanet.NotifyScanEnded();
            __result = true;
            return false;
        }

        // Theme resources remain shared so factions can reuse prepared materials and
        // textures. The theme records every object it creates and releases them on a
        // generation reset unless another loaded theme shares the exact same object.
        private static readonly object scanErrorLock = new object();
        /// <summary>
        /// Maps each theme to the Unity objects created on its behalf. Lists may hold duplicates.
        /// Entries are removed only by ReleaseGenerationResources.
        /// </summary>
        private static readonly Dictionary<GSTheme, List<UnityEngine.Object>> owned =
            new Dictionary<GSTheme, List<UnityEngine.Object>>();

        /// <summary>
        /// Returns its argument unchanged, so a call to it can be spliced in right after an IL call
        /// that leaves the resource on the stack. A null resource or theme is not recorded; Unity's
        /// equality also treats destroyed objects as null.
        /// </summary>
        public static T Own<T>(T resource, GSTheme theme) where T : UnityEngine.Object
        {
            if (resource != null && theme != null)
            {
                if (!owned.TryGetValue(theme, out List<UnityEngine.Object> list))
                    owned[theme] = list = new List<UnityEngine.Object>();
                list.Add(resource);
            }
            return resource;
        }

        /// <summary>
        /// Has the same shape as the one-argument generic Instantiate, so swapping the call target
        /// makes the caller reuse the source object instead of cloning it.
        /// </summary>
        public static T Share<T>(T resource) where T : UnityEngine.Object { return resource; }

        /// <summary>
        /// Holds the last tinted cubemap and the tint used to make it, for one ambient settings
        /// object.
        /// </summary>
        private sealed class TintCache
        {
            public Cubemap map;
            public Color tint;
        }

        /// <summary>
        /// Weak keys let a cache entry disappear together with its GSAmbientSettings.
        /// </summary>
        private static readonly ConditionalWeakTable<GSAmbientSettings, TintCache> tints =
            new ConditionalWeakTable<GSAmbientSettings, TintCache>();

        /// <summary>
        /// Receives the original TintCubeMap arguments followed by the settings and theme pushed by
        /// ToTheme. For example, two calls with the same settings and tint return one cubemap. A
        /// changed tint, or a cubemap destroyed by a reset, produces a new one owned by the theme.
        /// </summary>
        public static Cubemap CachedTint(Cubemap map, Color tint, GSAmbientSettings settings, GSTheme theme)
        {
            TintCache cache = tints.GetOrCreateValue(settings);
            if (cache.map == null || cache.tint != tint)
            {
                cache.map = Own(Utils.TintCubeMap(map, tint), theme);
                cache.tint = tint;
            }
            return cache.map;
        }

        /// <summary>
        /// Matches only plain call instructions to Object.Instantiate&lt;T&gt; with one parameter,
        /// where T is exactly the given type. A subclass does not match.
        /// </summary>
        private static bool IsInstantiate(CodeInstruction c, Type type)
        {
            if (c.opcode != OpCodes.Call) return false;
            var method = c.operand as MethodInfo;
            return method != null && method.Name == "Instantiate" &&
                   method.DeclaringType == typeof(UnityEngine.Object) && method.IsGenericMethod &&
                   method.GetParameters().Length == 1 &&
                   method.GetGenericArguments()[0] == type;
        }

        /// <summary>
        /// The declaring type must be exactly the given type, and any overload with the given name
        /// matches.
        /// </summary>
        private static bool IsCall(CodeInstruction c, Type type, string name)
        {
            if (c.opcode != OpCodes.Call) return false;
            var method = c.operand as MethodInfo;
            return method != null && method.DeclaringType == type && method.Name == name;
        }

        private static MethodInfo OwnOf(Type t)
        {
            // Closes Own<T> over the resource type, so the spliced call returns the same static
            // type that the original call left on the stack.
            return AccessTools.Method(typeof(GalacticScaleFixes), nameof(Own)).MakeGenericMethod(t);
        }

        /// <summary>
        /// After each matching call, ldarg_0 and Own&lt;T&gt; are inserted, turning the stack from
        /// [resource] into Own(resource, this) and back to [resource]. This relies on argument 0
        /// being the GSTheme. The i += 2 skips the inserted pair. The number of rewrites is checked
        /// against expected, with a message such as "(7 of 8)".
        /// </summary>
        private static List<CodeInstruction> OwnResults(IEnumerable<CodeInstruction> instructions, Func<CodeInstruction, Type> resultType, int expected, string where)
        {
            var code = new List<CodeInstruction>(instructions);
            int changed = 0;
            for (int i = 0; i < code.Count; i++)
            {
                Type t = resultType(code[i]);
                if (t == null) continue;
                code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                code.Insert(i + 2, new CodeInstruction(OpCodes.Call, OwnOf(t)));
                i += 2;
                changed++;
            }
            Il.Require(changed == expected, where + $" ({changed} of {expected})");
            return code;
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(GSTheme), nameof(GSTheme.CopyFrom))]
        private static IEnumerable<CodeInstruction> CopyFrom(IEnumerable<CodeInstruction> instructions)
        {
            // The ambient sound clip is shared with the source theme instead of copied.
            var code = new List<CodeInstruction>(instructions);
            // The single AudioClip copy is redirected to Share before the Own wrapping. After
            // that, its operand no longer matches IsInstantiate, so it is not owned.
            int sfx = 0;
            foreach (CodeInstruction c in code)
                if (IsInstantiate(c, typeof(AudioClip)))
                { c.operand = AccessTools.Method(typeof(GalacticScaleFixes), nameof(Share)).MakeGenericMethod(typeof(AudioClip)); sfx++; }
            Il.Require(sfx == 1, "GSTheme.CopyFrom ambientSfx copy");
            // Eight Material and AmbientDesc copies must be found, and each is recorded as owned
            // by the theme being copied into.
            return OwnResults(code, c => IsInstantiate(c, typeof(Material)) ? typeof(Material) :
                                         IsInstantiate(c, typeof(AmbientDesc)) ? typeof(AmbientDesc) : null,
                              8, "GSTheme.CopyFrom material copies");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(GSTheme), nameof(GSTheme.CreateMaterial))]
        private static IEnumerable<CodeInstruction> CreateMaterial(IEnumerable<CodeInstruction> instructions)
        {
            // Three sites in total, counting both material copies and textures loaded from files.
            return OwnResults(instructions, c => IsInstantiate(c, typeof(Material)) ? typeof(Material) :
                                                 IsCall(c, typeof(Utils), "GetTextureFromFile") ? typeof(Texture) : null,
                              3, "GSTheme.CreateMaterial copies");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(GSTheme), nameof(GSTheme.ProcessTints))]
        private static IEnumerable<CodeInstruction> ProcessTints(IEnumerable<CodeInstruction> instructions)
        {
            // The two materials returned by TintMaterial are recorded as owned by the theme.
            return OwnResults(instructions, c => IsCall(c, typeof(GSTheme), nameof(GSTheme.TintMaterial)) ? typeof(Material) : null,
                              2, "GSTheme.ProcessTints tinted materials");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(GSAmbientSettings), nameof(GSAmbientSettings.ToTheme))]
        private static IEnumerable<CodeInstruction> ToTheme(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Exactly one TintCubeMap call must exist; both the index and the count are checked.
            int at = code.FindIndex(c => IsCall(c, typeof(Utils), nameof(Utils.TintCubeMap)));
            Il.Require(at >= 0 && Il.Count(code, c => IsCall(c, typeof(Utils), nameof(Utils.TintCubeMap))) == 1,
                       "GSAmbientSettings.ToTheme TintCubeMap");
            // The call's labels move onto the first inserted load, so a branch that targeted the
            // call also runs the new argument loads.
            var load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[at]);
            code[at] = new CodeInstruction(OpCodes.Call,
                                           AccessTools.Method(typeof(GalacticScaleFixes), nameof(CachedTint)));
            // The loads are inserted before the replaced call, giving CachedTint(map, tint, this,
            // first argument) in place of TintCubeMap(map, tint).
            code.InsertRange(at, new[] { load, new CodeInstruction(OpCodes.Ldarg_1) });
            return code;
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(GSAmbientSettings), nameof(GSAmbientSettings.Clone))]
        private static IEnumerable<CodeInstruction> AmbientClone(IEnumerable<CodeInstruction> instructions)
        {
            // A cloned GSAmbientSettings shares the source's cubemap instead of receiving its own
            // copy.
            var code = new List<CodeInstruction>(instructions);
            int n = 0;
            foreach (CodeInstruction c in code)
                if (IsInstantiate(c, typeof(Cubemap)))
                { c.operand = AccessTools.Method(typeof(GalacticScaleFixes), nameof(Share)).MakeGenericMethod(typeof(Cubemap)); n++; }
            Il.Require(n == 1, "GSAmbientSettings.Clone cubemap copy");
            return code;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GSSettings), nameof(GSSettings.Reset))]
        private static void ReleaseGenerationResources()
        {
            // Nothing is released while a loaded game is running with a local star outside galaxy
            // select, because the current themes are still rendering.
            if (GameMain.isRunning && !DSPGame.IsMenuDemo && !GameMain.isLoading
                && !SystemDisplay.inGalaxySelect && GameMain.localStar != null) return;

            // Themes still registered with GS2. The kept set is copied first and unused
            // themes are enumerated afterwards.
            var live = new HashSet<GSTheme>(ThemeLibrary.Vanilla().Values);
            // The kept set consists of the vanilla themes plus any external themes.
            if (GS2.externalThemes != null) live.UnionWith(GS2.externalThemes.Values);

            // Collects every object still used by a kept theme: both what it owns and its
            // material, ambient and reflection fields.
            var shared = new HashSet<UnityEngine.Object>();
            foreach (GSTheme theme in live)
            {
                if (theme == null) continue;
                if (owned.TryGetValue(theme, out List<UnityEngine.Object> resources)) shared.UnionWith(resources);
                shared.UnionWith(new UnityEngine.Object[] {
                    theme.terrainMat, theme.oceanMat, theme.atmosMat,
                    theme.nephogramMat, theme.cloudMat, theme.thumbMat, theme.minimapMat,
                    theme.ambientDesc, theme.ambientDesc?.reflectionMap,
                    theme.AmbientSettings?.ReflectionMap });
            }

            // The keys are copied because owned is modified inside the loop.
            foreach (GSTheme theme in new List<GSTheme>(owned.Keys))
            {
                if (live.Contains(theme)) continue;       // user theme retained, resources remain valid
                // Example: a dropped theme owns M1 and M2, and a kept theme's terrainMat is M1.
                // Only M2 is destroyed, and the dropped theme's entry is removed. A Component is
                // destroyed through its whole GameObject.
                foreach (UnityEngine.Object resource in owned[theme])
                    if (resource != null && !shared.Contains(resource))
                        UnityEngine.Object.Destroy(resource is Component component ? component.gameObject : resource);
                owned.Remove(theme);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GS2), nameof(GS2.LoadSettingsFromJson), new Type[] { typeof(string) })]
        private static void RequireSettings(bool __result, string path)
        {
            // Throwing from the postfix turns a failed load of a .gs2 file (matched
            // case-insensitively) into an exception for the caller. Failed loads of other paths
            // still return false.
            if (!__result && path != null && path.EndsWith(".gs2", StringComparison.OrdinalIgnoreCase))
                throw new FileNotFoundException("GalacticScale settings file is missing.", path);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GS2), nameof(GS2.DumpException))]
        private static void FullException(Exception e)
        {
            // The full ToString (type, message, stack and inner exceptions) is logged first. The
            // prefix returns void, so the original DumpException still runs.
            GS2.Error(e.ToString());
        }

        // Defer while a left-button slider/scrollbar gesture is held. The map is regenerated
        // once on release.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PatchOnUIGalaxySelect), "SetStarmapGalaxy")]
        private static bool DeferWhileDragging(ref UIGalaxySelect __0, ref bool __result)
        {
            // The original runs normally in multiplayer, when there is no galaxy data yet, or when
            // the confirm button is not held.
            if (NebulaCompatibility.NebulaCompat.IsMultiplayerActive || __0.starmap?.galaxyData == null || !VFInput.rtsConfirm.pressing)
                return true;

            // One Delayer is created lazily on the star count slider's object and reused for later
            // drags.
            if (PatchOnUIGalaxySelect.delayer == null)
                PatchOnUIGalaxySelect.delayer = __0.starCountSlider.gameObject.AddComponent<PatchOnUIGalaxySelect.Delayer>();
            PatchOnUIGalaxySelect.delayer.Wait();

            // Skipping the original, the caller receives false while the rebuild is postponed.
            __result = false;
            return false;
        }

        /// <summary>
        /// Restart the delay after each settings value changes. A slow drag therefore cannot
        /// commit before the final mouse movement; the commit itself waits for button release.
        /// StopAllCoroutines also cancels the commit from a previous coroutine invocation.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PatchOnUIGalaxySelect.Delayer), nameof(PatchOnUIGalaxySelect.Delayer.Wait))]
        private static bool Wait(PatchOnUIGalaxySelect.Delayer __instance)
        {
            // Returning false below replaces the original Wait.
            __instance.StopAllCoroutines();
            __instance.active = true;
            __instance.StartCoroutine(CommitAfterRelease(__instance));
            return false;
        }

        private static IEnumerator CommitAfterRelease(PatchOnUIGalaxySelect.Delayer delayer)
        {
            // The coroutine waits until the button is released, then commits only if the delayer
            // is still active.
            yield return new WaitUntil(() => !VFInput.rtsConfirm.pressing);
            if (!delayer.active) yield break;

            // Active is cleared before the rebuild. With the button released, the
            // DeferWhileDragging prefix lets this SetStarmapGalaxy call through.
            delayer.active = false;
            if (UIRoot.instance.galaxySelect.active)
                UIRoot.instance.galaxySelect.SetStarmapGalaxy();
        }

        // Identify a true click before SystemDisplay's generic scene-object translation. A
        // press on a Selectable belongs to a popup/control rendered inside the star map.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SystemDisplay), nameof(SystemDisplay.OnStarMapClick))]
        private static bool StarMapClick()
        {
            // Press is checked every call. Example: press on a slider and drag onto the map;
            // dragStartedOnControl stays true, so clicks are blocked until release.
            bool onControl = PressOnControl();
            int frame = Time.frameCount;
            if (Input.GetMouseButtonDown(0))
                dragStartedOnControl = onControl;
            else if (!Input.GetMouseButton(0))
                dragStartedOnControl = false;
            else if (dragCheckedFrame != frame && dragCheckedFrame != frame - 1)
                dragStartedOnControl = onControl;   // no retained update for this drag
            // Several calls in the same frame keep the retained drag state.
            dragCheckedFrame = frame;

            // The original handler runs only when the pointer is not over a control and the drag
            // did not start on one.
            return !onControl && !dragStartedOnControl;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SystemDisplay), nameof(SystemDisplay.OnStarMapRightClick))]
        private static bool StarMapRightClick()
        {
            // Right clicks only check the current pointer position, with no drag tracking.
            return !PressOnControl();
        }

        // Harmony merges several HarmonyPatch attributes on one method into a single target, so each
        // flatten method gets its own entry into BlueprintCore.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(BuildTool_BlueprintPaste), nameof(BuildTool_BlueprintPaste.TryComputeFlattenTerrainReformOnOrigin))]
        private static IEnumerable<CodeInstruction> BlueprintCoreOnOrigin(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => BlueprintCore(instructions, __originalMethod);

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(BuildTool_BlueprintPaste), nameof(BuildTool_BlueprintPaste.TryComputeFlattenTerrainReform))]
        private static IEnumerable<CodeInstruction> BlueprintCoreTry(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) => BlueprintCore(instructions, __originalMethod);

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(BuildTool_BlueprintPaste), nameof(BuildTool_BlueprintPaste.ComputeFlattenTerrainReform))]
        private static IEnumerable<CodeInstruction> BlueprintCore(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            // Each patched method must contain exactly two loads of the constant 0.0002.
            Func<CodeInstruction, bool> isCoreConstant = c => c.opcode == OpCodes.Ldc_R4 && c.operand is float f && f == 0.0002f;
            Il.Require(Il.Count(code, isCoreConstant) == 2, $"BuildTool_BlueprintPaste.{__originalMethod.Name} core 0.0002");
            // Walking backwards keeps the indices of instructions not yet visited valid after each
            // insertion.
            for (int i = code.Count - 1; i >= 0; i--)
                if (isCoreConstant(code[i]))
                {
                    // The constant is replaced by a load of this followed by a call, so the stack
                    // gets a radius-based float instead; the constant's labels move to the load.
                    code[i] = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[i]);
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(GalacticScaleFixes), nameof(BlueprintCoreSquared))));
                }
            return code;
        }

        public static float BlueprintCoreSquared(BuildTool_BlueprintPaste tool)
        {
            // Without a tool or a planet, the original constant is kept.
            if (tool?.planet == null) return 0.0002f;
            return CoreSquared(tool.planet.realRadius);
        }

        public static float CoreSquared(float radius)
        {
            if (radius <= 0f || float.IsNaN(radius) || float.IsInfinity(radius)) return 0.0002f;
            // 8 / r² equals the original 0.0002 at radius 200. At radius 100 it gives 0.0008, a
            // larger threshold on smaller planets. Non-positive, NaN or infinite radii keep the
            // constant.
            return 8f / (radius * radius);
        }

        // Negative and out-of-range layers are invalid for a Unity Object and must never be
        // compared with the int mask as a bit index.
        public static bool IsLayerHidden(int layer, int cullingMask)
        {
            // Only 0 to 31 are valid shift counts for an int mask.
            if (layer < 0 || layer > 31) return true;
            // Layers 30 and 31 always count as hidden, whatever the mask.
            if (layer == 30 || layer == 31) return true;
            // A mask of 0 (no camera) hides no layer from 0 to 29. Otherwise, for example, layer 9
            // is hidden when bit 9 of the mask is clear.
            return cullingMask != 0 && (cullingMask & (1 << layer)) == 0;
        }

        /// <summary>
        /// May be null if the field does not exist; its use below is null-conditional.
        /// </summary>
        private static readonly FieldInfo simLayerSetField = AccessTools.Field(typeof(PlanetSimulator), "layerSet");

        private static bool AttachPlanetSimulator(UniverseSimulator us, PlanetData planet)
        {
            // Only planets of the current local star are linked, into the slot at planet.index.
            if (us == null || planet == null || us.planetSimulators == null || planet.star == null || !ReferenceEquals(planet.star, GameMain.localStar)) return false;
            int i = planet.index;
            if (i < 0 || i >= us.planetSimulators.Length) return false;

            // Prefer the planet's own object before the modeler's temporary one used
            // while the planet is still being modeled.
            GameObject source = planet.gameObject;
            if (source == null && ReferenceEquals(PlanetModelingManager.currentModelingPlanet, planet))
                source = PlanetModelingManager.tmpPlanetGameObject;
            if (source == null) return false;

            PlanetSimulator sim = source.GetComponent<PlanetSimulator>();
            // Returns true only when it wrote a different simulator into the slot, so callers can
            // report a genuine reattachment.
            if (sim == null || us.planetSimulators[i] == sim) return false;

            us.planetSimulators[i] = sim;
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UniverseSimulator), nameof(UniverseSimulator.SetLocalStar))]
        private static void ReattachPlanetSimulators(UniverseSimulator __instance, StarData star)
        {
            if (__instance == null || star == null || __instance.planetSimulators == null || star.planets == null) return;

            // DSP indexes by planet.index and does not reject a shorter/colliding array.
            int count = Math.Min(star.planetCount, Math.Min(star.planets.Length, __instance.planetSimulators.Length));
            for (int i = 0; i < count; i++)
            {
                // Only empty slots are filled; existing entries are left alone.
                if (__instance.planetSimulators[i] != null) continue;
                PlanetData planet = star.planets[i];
                if (planet == null) continue;
                GameObject root = planet.gameObject;
                if (root == null && ReferenceEquals(PlanetModelingManager.currentModelingPlanet, planet))
                    root = PlanetModelingManager.tmpPlanetGameObject;
                if (root == null) continue;
                PlanetSimulator sim = root.GetComponent<PlanetSimulator>();
                if (sim != null) __instance.planetSimulators[i] = sim;
            }
        }

        // Re-establish the simulator association when a planet of the local star has loaded,
        // and check the surface of the local planet.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetData), nameof(PlanetData.NotifyLoaded))]
        private static void AfterPlanetLoaded(PlanetData __instance)
        {
            if (__instance == null || !ReferenceEquals(__instance.star, GameMain.localStar)) return;
            // Runs for any loaded planet of the local star.
            bool reattached = AttachPlanetSimulator(GameMain.universeSimulator, __instance);
            // The local planet, once its factory has finished loading, gets the full surface
            // check, which logs its own repairs. Other planets only log a reattachment.
            if (ReferenceEquals(__instance, GameMain.localPlanet) && !__instance.factoryLoading)
            {
                EnsureLocalPlanetSurfaceVisible(__instance, reattached);
                return;
            }

            if (reattached)
                Plugin.Log?.LogWarning("Re-attached orphaned PlanetSimulator on " + __instance.displayName);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameData), nameof(GameData.OnActivePlanetFactoryLoaded))]
        private static void AfterLocalFactoryLoaded(PlanetData planet)
        {
            // EnsureLocalPlanetSurfaceVisible ignores planets that are not the local one or not
            // fully loaded.
            EnsureLocalPlanetSurfaceVisible(planet);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PatchOnGameData), "RestoreLocalPlanetSurface")]
        private static void AfterRestoreLocalPlanetSurface(PlanetData __0)
        {
            EnsureLocalPlanetSurfaceVisible(__0);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GameTick))]
        private static void PeriodicSurfaceCheck(Player __instance)
        {
            // Checks the local planet surface every 120 ticks of the main player.
            if (!ReferenceEquals(__instance, GameMain.mainPlayer) || ++surfaceCheckTick < 120)
                return;
            // The counter is reset only after a check, so checks run on every 120th main-player
            // tick.
            surfaceCheckTick = 0;
            try { EnsureLocalPlanetSurfaceVisible(GameMain.localPlanet, periodic: true); }
            catch (Exception e) { if (!surfaceCheckWarned) { Plugin.Log?.LogError("Surface check: " + e); surfaceCheckWarned = true; } }
        }

        /// <summary>
        /// Repairs a loaded local planet whose simulator has been unlinked or whose renderers
        /// sit on layers hidden from the main camera. Nothing is done while the star map or
        /// the Dyson editor is open.
        /// </summary>
        private static void EnsureLocalPlanetSurfaceVisible(PlanetData planet, bool alreadyReattached = false, bool periodic = false)
        {
            // Repairs run only for a fully loaded local planet whose factory is not still loading.
            if (planet == null || !ReferenceEquals(planet, GameMain.localPlanet) || !planet.loaded || planet.loading || planet.factoryLoading)
                return;

            UIGame uiGame = UIRoot.instance?.uiGame;
            if (uiGame?.starmap != null && uiGame.starmap.active) return;
            if (uiGame?.dysonEditor != null && uiGame.dysonEditor.active) return;

            GameObject go = planet.gameObject;
            GameObject body = planet.bodyObject;   // This generated child is the visible render object.
            // Without both the root and its body object there is nothing to repair.
            if (go == null || body == null) return;
            PlanetSimulator sim = go.GetComponent<PlanetSimulator>();
            if (sim == null) return;

            // The non-short-circuit OR makes the attach attempt run even when a caller already
            // reattached.
            bool reattached = AttachPlanetSimulator(GameMain.universeSimulator, planet) | alreadyReattached;
            Camera camera = Camera.main;
            // Without a main camera the mask is 0, so only layers outside 0 to 29 count as hidden.
            int mask = camera != null ? camera.cullingMask : 0;

            // Repair every renderer on the planet, not only the root.
            bool repairLayer = go.layer != 0 || body.layer != 9;
            // The root must be on layer 0 and the body on layer 9. Renderers are scanned only if
            // those two are already correct.
            MeshRenderer[] renderers = planet.meshRenderers;
            if (!repairLayer && renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    MeshRenderer r = renderers[i];
                    // Renderers already on layer 9 are never flagged, even if that layer is masked
                    // out.
                    if (r != null && r.gameObject.layer != 9 && IsLayerHidden(r.gameObject.layer, mask))
                    { repairLayer = true; break; }
                }
            }

            bool restoreReform = false;
            // Gas giants are skipped. A disabled or inactive reform renderer is restored, while an
            // active one on a hidden layer triggers the layer repair.
            if (sim.reformRenderer != null && planet.type != EPlanetType.Gas)
            {
                if (!sim.reformRenderer.enabled || !sim.reformRenderer.gameObject.activeSelf)
                    restoreReform = true;
                else if (sim.reformRenderer.gameObject.layer != 9 && IsLayerHidden(sim.reformRenderer.gameObject.layer, mask))
                    repairLayer = true;
            }

            if (repairLayer)
            {
                // Clear the private latch so SetLayers applies the layers again, then fix the
                // remaining renderers.
                simLayerSetField?.SetValue(sim, false);
                // SetLayers handles the simulator's own objects. The loop below moves any
                // renderers that are still hidden onto layer 9.
                sim.SetLayers();

                if (renderers != null)
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        MeshRenderer r = renderers[i];
                        if (r != null && r.gameObject.layer != 9 && IsLayerHidden(r.gameObject.layer, mask))
                            r.gameObject.layer = 9;
                    }
                if (sim.reformRenderer != null && sim.reformRenderer.gameObject.layer != 9 && IsLayerHidden(sim.reformRenderer.gameObject.layer, mask))
                    sim.reformRenderer.gameObject.layer = 9;
            }

            if (restoreReform && sim.reformRenderer != null)
            {
                // The object is reactivated before the renderer is enabled.
                sim.reformRenderer.gameObject.SetActive(true);
                sim.reformRenderer.enabled = true;
            }

            Transform t = go.transform;
            // Periodic checks skip the pose test. Example: a local position of (0.05, 0, 0) has
            // sqrMagnitude 0.0025, which is above 0.001, so the pose is flagged. A flagged pose
            // only leads to the position update and the log below.
            bool badPose = !periodic && (t.localPosition.sqrMagnitude > 0.001f ||
                t.localScale != Vector3.one || t.localRotation != Quaternion.identity);

            // Any repair refreshes the simulator's position from the player's universe position
            // and the camera, provided the collider and reform renderer exist.
            if ((reattached || repairLayer || restoreReform || badPose) && GameMain.mainPlayer != null && camera != null &&
                sim.sphereCollider != null && sim.reformRenderer != null)
                sim.UpdateUniversalPosition(GameMain.mainPlayer.uPosition, camera.transform.position);

            if (reattached || repairLayer || restoreReform || badPose)
                Plugin.Log?.LogWarning($"Repaired local planet surface on {planet.displayName} (reattached={reattached}, layers={repairLayer}, reform={restoreReform}, pose={badPose})");
        }

        /// <summary>
        /// Records whether the current left-button drag began over a UI control, and the frame in
        /// which StarMapClick last checked.
        /// </summary>
        private static bool dragStartedOnControl;
        private static int dragCheckedFrame = -1;
        /// <summary>
        /// The pointer data is rebuilt only when EventSystem.current changes, and the hit list is
        /// reused and cleared on each call.
        /// </summary>
        private static EventSystem cachedEvents;
        private static PointerEventData cachedPointer;
        private static readonly List<RaycastResult> hits = new List<RaycastResult>();

        private static bool PressOnControl()
        {
            var es = EventSystem.current;
            if (es == null) return false;
            if (cachedEvents != es || cachedPointer == null)
            {
                cachedEvents = es;
                cachedPointer = new PointerEventData(es);
            }
            cachedPointer.position = Input.mousePosition;
            hits.Clear();
            // Raycasts the UI at the mouse position. Any hit whose object, or one of its parents,
            // has a Selectable counts as a press on a control.
            es.RaycastAll(cachedPointer, hits);
            foreach (RaycastResult hit in hits)
                if (hit.gameObject != null && hit.gameObject.GetComponentInParent<Selectable>() != null)
                    return true;
            return false;
        }

        /// <summary>
        /// Counts main-player ticks toward the next periodic surface check.
        /// </summary>
        private static int surfaceCheckTick;
        private static bool surfaceCheckWarned;
    }
}
