/*
 * Checks that AppPaths.WebRoot resolves to the repository's "public" folder, whose parent holds
 * the solution file and which contains the web app's entry files.
 */
using System.IO;
using Xunit;

namespace EvtaRo.Tests;

public class AppPathsTests
{
    [Fact]
    public void WebRoot_IsTheRepoPublicFolderWithTheWebApp()
    {
        Assert.Equal("public", Path.GetFileName(AppPaths.WebRoot));
        Assert.True(File.Exists(Path.Combine(AppPaths.WebRoot, "..", "Altavia.slnx")));
        Assert.True(File.Exists(Path.Combine(AppPaths.WebRoot, "app.html")));
        Assert.True(File.Exists(Path.Combine(AppPaths.WebRoot, "win-api.js")));
    }
}
