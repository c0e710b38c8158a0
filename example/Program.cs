// The host's part: BepInEx loads the plug-in as in the game, then the game and GalacticScale raise the
// events that the plug-in's jobs answer. It prints what the plug-in logged and what it patched.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GalacticScale;
using BepInEx.Bootstrap;
using HarmonyLib;
using Logger = BepInEx.Logging.Logger;

int mark = 0;
void Section(string title)
{
    foreach (string line in Logger.Lines.Skip(mark)) Console.WriteLine("  log " + line);
    mark = Logger.Lines.Length;
    Console.WriteLine(title);
}

Section("== BepInEx loads the plug-in");
Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "GalacticScaleFixes.dll"));
DSPGame.LoadScene();
foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name))
    Console.WriteLine($"  patched {method.DeclaringType.Name}.{method.Name}");

Section("== The scan thread scans a new galaxy's planets while another galaxy is generated");
GalaxyData galaxy = GS2.ProcessGalaxy(new GameDesc { starCount = 2 });
var scanThread = PlanetModelingManager.planetScanThread = new Thread(Modeler.Scan);
PlanetModelingManager.planetScanThreadFlag = PlanetModelingManager.ThreadFlag.Running;
scanThread.Start();
PlanetData[] planets = galaxy.stars.SelectMany(s => s.planets).ToArray();
foreach (PlanetData planet in planets) PlanetModelingManager.RequestScanPlanet(planet);
GS2.ProcessGalaxy(new GameDesc { galaxySeed = 2 });
while (planets.Any(p => p.scanning)) Thread.Sleep(10);
foreach (PlanetData p in planets)
    Console.WriteLine($"  {p.name,-10} {p.type,-6} scanned {p.scanned}, water {p.waterPercent:P0}, veins " +
                      string.Join(" ", p.veinGroups.Select(g => $"{g.type}x{g.count}")));
foreach (string line in PlanetModelingManager.planetScanThreadLogs) Console.WriteLine("  timing " + line);
PlanetModelingManager.planetScanThreadFlag = PlanetModelingManager.ThreadFlag.Ending;
scanThread.Join();
Console.WriteLine("  scan thread flag: " + PlanetModelingManager.planetScanThreadFlag);

Section("== done");
