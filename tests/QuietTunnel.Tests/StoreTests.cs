/*
 * Tests that state saved by Store.Save loads back through Store.Load, and that a missing file,
 * invalid JSON or a JSON null each give the default AppState. The tests write the real
 * Paths.StateFile.
 */
using System.IO;
using QuietTunnel.Core;
using Xunit;

namespace QuietTunnel.Tests;

[Collection("Output folder")]
public class StoreTests
{
    [Fact]
    public void SavedState_LoadsBack()
    {
        Store.Save(new AppState { Nodes = ["ss://a"], Mode = 0, Selected = "ss://a", Dark = true, Mux = false });
        AppState state = Store.Load();

        Assert.Equal(["ss://a"], state.Nodes);
        Assert.Equal((0, "ss://a", true, false), (state.Mode, state.Selected, state.Dark, state.Mux));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void MissingOrMalformedState_LoadsTheDefaults(string? content)
    {
        if (content == null) File.Delete(Paths.StateFile);
        else File.WriteAllText(Paths.StateFile, content);
        AppState state = Store.Load();

        Assert.Empty(state.Nodes);
        // The defaults are Smart mode (1), no selection, the light theme and Mux on.
        Assert.Equal((1, null, false, true), (state.Mode, state.Selected, state.Dark, state.Mux));
    }
}
