// The host's part: BepInEx loads the plug-in as in the game, then the game and GalacticScale raise the
// events that the plug-in's jobs answer. It prints what the plug-in logged and what it patched.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GalacticScale;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

// Number of log lines already printed; Section prints only the lines logged since the previous
// call, then moves the mark to the current end, so each section's output is followed by the log
// lines it produced.
int mark = 0;
void Section(string title)
{
    foreach (string line in Logger.Lines.Skip(mark)) Console.WriteLine("  log " + line);
    mark = Logger.Lines.Length;
    Console.WriteLine(title);
}

Section("== BepInEx loads the plug-in");
// Loads the plug-in assembly from the program's own folder; every [BepInPlugin] class in it is
// added to the manager object, whose Awake decides whether to patch.
Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "GalacticScaleFixes.dll"));
// Builds the camera, universe, player and UI once; the galaxy-select and arrival sections below
// need UIRoot.instance and GameMain.data from it.
DSPGame.LoadScene();
foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name))
    Console.WriteLine($"  patched {method.DeclaringType.Name}.{method.Name}");

Section("== The scan thread scans a new galaxy's planets while another galaxy is generated");
// Seed 1 by default: two stars with two to four planets each, the last of each star a gas giant.
GalaxyData galaxy = GS2.ProcessGalaxy(new GameDesc { starCount = 2 });
var scanThread = PlanetModelingManager.planetScanThread = new Thread(Modeler.Scan);
// The flag must be Running before Start, or Scan skips its loop and sets Ended at once.
PlanetModelingManager.planetScanThreadFlag = PlanetModelingManager.ThreadFlag.Running;
scanThread.Start();
PlanetData[] planets = galaxy.stars.SelectMany(s => s.planets).ToArray();
// RequestScanPlanet sets scanning under the queue lock before enqueueing, so the wait loop below
// cannot see a queued planet as already done.
foreach (PlanetData planet in planets) PlanetModelingManager.RequestScanPlanet(planet);
// A second galaxy (seed 2, eight stars by default) is generated while the scans run; ProcessGalaxy
// begins with GSSettings.Reset, and its result is not kept.
GS2.ProcessGalaxy(new GameDesc { galaxySeed = 2 });
while (planets.Any(p => p.scanning)) Thread.Sleep(10);
foreach (PlanetData p in planets)
    Console.WriteLine($"  {p.name,-10} {p.type,-6} scanned {p.scanned}, water {p.waterPercent:P0}, veins " +
                      string.Join(" ", p.veinGroups.Select(g => $"{g.type}x{g.count}")));
foreach (string line in PlanetModelingManager.planetScanThreadLogs) Console.WriteLine("  timing " + line);
// Ending breaks Scan's loop after its current planet or 50 ms sleep; Scan then sets Ended, and
// Join waits for that before the flag is printed.
PlanetModelingManager.planetScanThreadFlag = PlanetModelingManager.ThreadFlag.Ending;
scanThread.Join();
Console.WriteLine("  scan thread flag: " + PlanetModelingManager.planetScanThreadFlag);

Section("== A theme made from a vanilla one, then dropped by a settings reset");
GSTheme vanilla = ThemeLibrary.Vanilla()["Mediterranean"], theme = new GSTheme("Red Mediterranean") { terrainTint = new Color(1, 0.4f, 0.4f) };
theme.CopyFrom(vanilla);
string texturePath = Path.GetTempFileName();
// A real file lets GetTextureFromFile return a texture instead of null for both the main and
// normal slots.
File.WriteAllBytes(texturePath, new byte[] { 137, 80, 78, 71 });
Material material = theme.terrainMat = theme.CreateMaterial(vanilla.terrainMat, texturePath, texturePath);
// ProcessTints replaces terrainMat and oceanMat with tinted instances, so material is no longer
// the theme's terrain material; both are listed in made.
theme.ProcessTints();
theme.AmbientSettings.Color = new Color(1, 0.6f, 0.6f);
theme.AmbientSettings.ToTheme(theme);
GSSettings.ThemeLibrary[theme.Name] = theme;
// Taken before the reset; Unity's == treats a destroyed object as null, which is what the count
// below tests.
Object[] made = { theme.oceanMat, theme.atmosMat, theme.cloudMat, theme.ambientDesc, material, material.GetTexture("_MainTex"), theme.terrainMat, theme.ambientDesc.reflectionMap };
GSSettings.Reset();
File.Delete(texturePath);
Console.WriteLine($"  {made.Count(r => r == null)} of {made.Length} of its resources destroyed; sound shared with vanilla: {ReferenceEquals(theme.ambientSfx, vanilla.ambientSfx)}");
Console.WriteLine($"  vanilla intact: {vanilla.terrainMat != null && vanilla.ambientDesc != null && vanilla.ambientSfx != null && vanilla.AmbientSettings.ReflectionMap != null}");

Section("== A missing .gs2 settings file, and an exception with an inner one");
try { GS2.LoadSettingsFromJson("galaxies/missing.gs2"); }
catch (FileNotFoundException e) { Console.WriteLine($"  {e.GetType().Name}: {e.Message} {e.FileName}"); }
// The exception is built but never thrown, so its StackTrace is null.
GS2.DumpException(new InvalidOperationException("Galaxy could not be built", new FormatException("Bad star count \"many\"")));

Section("== Galaxy select: the star count slider is dragged, then the star map is clicked");
UIGalaxySelect select = UIRoot.instance.galaxySelect;
select._OnOpen();
void Frame(Vector3 pointer, bool left)
{
    Input.mousePosition = pointer;
    Input.SetMouseButton(0, left);
    Engine.Frame();
}
// (100, 35) lies inside the slider handle's rect, x 20 to 220 and y 20 to 50.
Vector3 handle = new Vector3(100, 35, 0);
int rebuilds = PatchOnUIGalaxySelect.rebuilds;
Frame(handle, true);
for (int count = 9; count <= 12; count++)
{
    select.starCountSlider.value = count;
    Frame(handle, true);
    Console.WriteLine($"  slider at {count}, button held: {PatchOnUIGalaxySelect.rebuilds - rebuilds} rebuilds");
}
Frame(handle, false);
Console.WriteLine($"  released: {PatchOnUIGalaxySelect.rebuilds - rebuilds} rebuild, {select.starmap.galaxyData.stars.Length} stars");
StarData[] stars = select.starmap.galaxyData.stars;
// OnStarMapClick takes the first star within 10 pixels of the pointer (squared distance under
// 100), so star 0 is now under the slider handle too.
stars[0].position = handle;
Frame(handle, true);
Frame(handle, false);
Console.WriteLine($"  click on the slider, over {stars[0].name}: selected {SystemDisplay.viewStar?.name ?? "nothing"}");
Frame(stars[1].position, true);
Frame(stars[1].position, false);
Console.WriteLine($"  click on the map, over {stars[1].name}: selected {SystemDisplay.viewStar?.name ?? "nothing"}");

Section("== One blueprint (points 0.06 degrees apart) pasted on a small and on a large planet");
foreach (float radius in new[] { 100f, 400f })
{
    var tool = new BuildTool_BlueprintPaste { planet = new PlanetData { realRadius = radius }, castGroundPos = new Vector3(0, radius, 0) };
    // CountInCore normalizes positions, so radius drops out: preview i is about 0.001·i rad from
    // the pole, squared distance about (0.001·i)², under 0.0002 for i ≤ 14, giving 14 starts plus
    // 14 ends, 28 of 60, with its fixed core.
    for (int i = 1; i <= 30; i++) tool.bpPool.Add(new BuildPreview { lpos = new Vector3(i * 0.001f, 1, 0) * radius, lpos2 = new Vector3(0, 1, i * 0.001f) * radius });
    Console.WriteLine($"  radius {radius}: {tool.ComputeFlattenTerrainReform(tool.castGroundPos)} of {2 * tool.bpPool.Count} points flattened");
}

Section("== Arrival at a star whose local planet loads with a broken surface, then 120 player ticks");
StarData localStar = galaxy.stars[0];
PlanetData local = localStar.planets[0];
// SetLocalStar fills the slots now, before the local planet has an object, so slot 0 holds null at
// this point.
GameMain.data.ArriveStar(localStar);
GameMain.data.ArrivePlanet(local);
// Puts the chunks and reform renderer on layer 9; NotifyLoaded then reaches
// RestoreLocalPlanetSurface because this planet is GameMain.localPlanet.
PlanetModelingManager.ModelPlanet(local);
// The camera skips layer 12, so the chunk moved onto it next is not drawn.
Camera.main.cullingMask = ~(1 << 12);
local.meshRenderers[1].gameObject.layer = 12;
PlanetSimulator simulator = local.gameObject.GetComponent<PlanetSimulator>();
simulator.reformRenderer.enabled = false;
GameMain.data.OnActivePlanetFactoryLoaded(local);
simulator.reformRenderer.gameObject.SetActive(false);
// 120 ticks of 1/60 s each is two seconds; with zero velocity the player does not move.
for (long tick = 1; tick <= 120; tick++) GameMain.mainPlayer.GameTick(tick);
Console.WriteLine($"  slot {GameMain.universeSimulator.planetSimulators[0]?.gameObject.name}, chunk layer {local.meshRenderers[1].gameObject.layer}, reform shown {simulator.reformRenderer.enabled && simulator.reformRenderer.gameObject.activeSelf}");

Section("== done");
