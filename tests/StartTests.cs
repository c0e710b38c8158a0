/*
 * Loads the host, then checks that each method named by a HarmonyPatch attribute on
 * GalacticScaleFixes carries a patch owned by the plugin's id. It also runs the ProcessTints
 * transpiler by reflection on the unpatched CopyFrom body, expecting a failure whose message
 * counts the tinted materials found.
 */
using System.Linq;
using System.Reflection;
using GalacticScale;
using GalacticScalePatch;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadingThePluginPatchesEveryTarget()
    {
        Host.Load();
        var targets = typeof(GalacticScaleFixes).GetMethods(AccessTools.all)
            .SelectMany(m => m.GetCustomAttributes<HarmonyPatch>())
            .Select(a => AccessTools.Method(a.info.declaringType, a.info.methodName, a.info.argumentTypes)).ToList();
        // The fixed count pins the attribute list, so adding or removing a patch attribute means
        // changing 25 here.
        Assert.Equal(25, targets.Count);
        foreach (MethodBase target in targets)
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target)?.Owners.ToArray() ?? new string[0]);
    }

    [Fact]
    public void ATranspilerThatMissesItsShapeFailsWithItsMessage()
    {
        MethodInfo transpiler = AccessTools.Method(typeof(GalacticScaleFixes), "ProcessTints");
        var code = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(GSTheme), nameof(GSTheme.CopyFrom)));
        // Calling through reflection wraps the throw in a TargetInvocationException, so the
        // message is read from InnerException.
        var e = Assert.Throws<TargetInvocationException>(() => transpiler.Invoke(null, new object[] { code }));
        Assert.Equal("GSTheme.ProcessTints tinted materials (0 of 2)", e.InnerException.Message);
    }
}
