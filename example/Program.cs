// The host's part: BepInEx loads the plug-in as in the game, then the game and GalacticScale raise the
// events that the plug-in's jobs answer. It prints what the plug-in logged and what it patched.
using System;
using System.IO;
using System.Linq;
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
Section("== done");
