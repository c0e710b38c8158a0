// The host's part for the tests: BepInEx loads the plug-in once, as the game starts it, into the scene.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    /// <summary>Loads the plug-in through the chainloader (once) and returns the log's length so far.</summary>
    public static int Load()
    {
        Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "GalacticScaleFixes.dll"));
        DSPGame.LoadScene();
        return BepInEx.Logging.Logger.Lines.Length;
    }

    /// <summary>What was logged since the given length.</summary>
    public static string[] LoggedSince(int mark) => BepInEx.Logging.Logger.Lines.Skip(mark).ToArray();
}
