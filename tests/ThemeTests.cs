// Theme resources, the required settings file and the full exception log.
using System;
using System.IO;
using System.Linq;
using GalacticScale;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ThemeTests : IDisposable
{
    /// <summary>
    /// Log mark returned by Host.Load, so the exception test reads only lines logged after it.
    /// </summary>
    private readonly int mark = Host.Load();
    private readonly GSTheme vanilla = ThemeLibrary.Vanilla()["Mediterranean"];
    /// <summary>
    /// The temp file serves as the texture source and later as a settings file, and Dispose deletes
    /// it.
    /// </summary>
    private readonly string texture = Path.GetTempFileName();

    public void Dispose()
    {
        File.Delete(texture);
        GameMain.isRunning = false;
        GameMain.localStar = null;
        // Cleared because one test adds a kept theme that would otherwise keep its resources alive
        // in later tests.
        GS2.externalThemes.Clear();
    }

    /// <summary>A theme made from the vanilla one as the mod makes it; returns every resource it made.</summary>
    private Object[] MakeTheme(out GSTheme theme)
    {
        theme = new GSTheme("Custom") { terrainTint = new Color(1, 0.5f, 0.5f) };
        theme.CopyFrom(vanilla);
        // These are the resources CopyFrom made for the theme, captured before terrainMat is
        // replaced.
        Object[] copies = { theme.terrainMat, theme.oceanMat, theme.atmosMat, theme.nephogramMat, theme.cloudMat, theme.thumbMat, theme.minimapMat, theme.ambientDesc };
        File.WriteAllBytes(texture, new byte[] { 1, 2, 3 });
        // The same three-byte file is used for both textures of the new material.
        Material created = theme.terrainMat = theme.CreateMaterial(vanilla.terrainMat, texture, texture);
        theme.ProcessTints();
        theme.AmbientSettings.Color = new Color(0.5f, 0.5f, 1);
        theme.AmbientSettings.ToTheme(theme);
        GSSettings.ThemeLibrary[theme.Name] = theme;
        // Adds the created material, its two textures, the tinted terrain and ocean materials and
        // the tinted reflection cubemap.
        return copies.Concat(new Object[] { created, created.GetTexture("_MainTex"), created.GetTexture("_NormalTex"),
                                            theme.terrainMat, theme.oceanMat, theme.ambientDesc.reflectionMap }).ToArray();
    }

    private Object[] VanillaResources() => new Object[] { vanilla.terrainMat, vanilla.oceanMat, vanilla.atmosMat, vanilla.nephogramMat,
        vanilla.cloudMat, vanilla.thumbMat, vanilla.minimapMat, vanilla.ambientDesc, vanilla.ambientSfx, vanilla.AmbientSettings.ReflectionMap };

    [Fact]
    public void ResetDestroysWhatADroppedThemeMade()
    {
        Object[] made = MakeTheme(out _);
        // All 14 entries are distinct and non-null, so each one is a separate resource the theme
        // made.
        Assert.Equal(14, made.Distinct().Count(r => r != null));
        GSSettings.Reset();
        // Unity's equality treats a destroyed object as null, so r == null means Reset destroyed
        // it. Vanilla resources must survive.
        Assert.All(made, r => Assert.True(r == null));
        Assert.All(VanillaResources(), r => Assert.True(r != null));
    }

    [Fact]
    public void TheClipAndAClonedCubemapAreShared()
    {
        MakeTheme(out GSTheme theme);
        // The ambient clip is shared with the vanilla theme, and cloning the settings keeps the
        // same reflection map.
        Assert.Same(vanilla.ambientSfx, theme.ambientSfx);
        Assert.Same(vanilla.AmbientSettings.ReflectionMap, vanilla.AmbientSettings.Clone().ReflectionMap);
    }

    [Fact]
    public void OneTintedCubemapPerSettingsAndTint()
    {
        MakeTheme(out GSTheme theme);
        Cubemap first = theme.ambientDesc.reflectionMap;
        // The same settings and tint reuse the cached cubemap. A new colour makes a new one.
        theme.AmbientSettings.ToTheme(theme);
        Assert.Same(first, theme.ambientDesc.reflectionMap);
        theme.AmbientSettings.Color = Color.white;
        theme.AmbientSettings.ToTheme(theme);
        Assert.NotSame(first, theme.ambientDesc.reflectionMap);
    }

    [Fact]
    public void AResourceThatAKeptThemeUsesSurvives()
    {
        Object[] made = MakeTheme(out GSTheme theme);
        // A theme in externalThemes that points at oceanMat keeps it alive, and the other 13
        // resources are destroyed.
        GS2.externalThemes["Kept"] = new GSTheme("Kept") { oceanMat = theme.oceanMat };
        GSSettings.Reset();
        Assert.True(theme.oceanMat != null);
        Assert.True(theme.terrainMat == null);
        Assert.Equal(13, made.Count(r => r == null));
    }

    [Fact]
    public void NothingIsReleasedWhileALoadedGameRendersALocalStar()
    {
        Object[] made = MakeTheme(out _);
        GameMain.isRunning = true;
        GameMain.localStar = new StarData();
        // A running game with a local star, outside galaxy select, blocks the release. Once the
        // game stops, Reset destroys everything.
        SystemDisplay.inGalaxySelect = false;
        GSSettings.Reset();
        Assert.All(made, r => Assert.True(r != null));
        GameMain.isRunning = false;
        GSSettings.Reset();
        Assert.All(made, r => Assert.True(r == null));
    }

    [Fact]
    public void AMissingSettingsFileThrows()
    {
        string missing = Path.Combine(Path.GetTempPath(), "missing-galaxy.GS2");
        // A missing .GS2 path throws with that path. The missing path with ".json" added returns
        // false instead, and an existing "{}" file loads.
        var e = Assert.Throws<FileNotFoundException>(() => GS2.LoadSettingsFromJson(missing));
        Assert.Equal(missing, e.FileName);
        Assert.False(GS2.LoadSettingsFromJson(missing + ".json"));
        File.WriteAllText(texture, "{}");
        Assert.True(GS2.LoadSettingsFromJson(texture));
    }

    [Fact]
    public void AnExceptionIsLoggedInFull()
    {
        var e = new InvalidOperationException("outer", new ArgumentException("inner cause"));
        GS2.DumpException(e);
        // The logged line is the exception's full ToString, which includes the inner exception's
        // message.
        string full = Assert.Single(Host.LoggedSince(mark), line => line == "[Error:GalacticScale] " + e);
        Assert.Contains("inner cause", full);
    }
}
