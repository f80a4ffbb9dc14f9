/*
 * Tests path validation. EnsureSafeRelativePath refuses parent traversal, rooted and drive paths,
 * empty segments, wildcard characters and the empty string, and it normalises backslashes to
 * forward slashes. ManagedFilePolicy adds reserved names, trailing dots or spaces and a length
 * limit, and returns the same normalised form. The root checks compare whole path segments, and
 * the reparse-point checks refuse a path that passes through a symbolic link.
 */
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Core.IO;

namespace Cyvaria.Launcher.Tests.Core;

public sealed class SafePathTests
{
    [Theory]
    [InlineData("../outside.dll")]
    [InlineData("/etc/passwd")]
    [InlineData("C:\\Windows\\file.dll")]
    [InlineData("bin//file.dll")]
    [InlineData("bin/fi?le.dll")]
    [InlineData("")]
    public void EnsureSafeRelativePath_RefusesPathsThatLeaveTheRoot(string path)
    {
        Assert.Throws<PathSecurityException>(() => SafePath.EnsureSafeRelativePath(path));
    }

    [Fact]
    public void EnsureSafeRelativePath_NormalisesSeparators()
    {
        // Mixed separators come back with forward slashes only.
        Assert.Equal("data/things/a.dat", SafePath.EnsureSafeRelativePath("data\\things/a.dat"));
    }

    [Theory]
    [InlineData("CON")]
    [InlineData("bin/trailing.")]
    [InlineData("bin/trailing ")]
    public void ManagedFilePolicy_RefusesWindowsReservedNames(string path)
    {
        Assert.Throws<PathSecurityException>(() => ManagedFilePolicy.EnsureAllowed(path));
    }

    [Fact]
    public void ManagedFilePolicy_RefusesLongPathsAndKeepsTheNormalisation()
    {
        // A 241-character name is refused.
        Assert.Throws<PathSecurityException>(() => ManagedFilePolicy.EnsureAllowed(new string('a', 241)));
        // The policy returns exactly the string SafePath normalises to.
        Assert.Equal(SafePath.EnsureSafeRelativePath("a\\b.dll"), ManagedFilePolicy.EnsureAllowed("a\\b.dll"));
    }

    [Fact]
    public void CombineUnderRoot_StaysUnderTheRoot()
    {
        using TempDirectory root = new();
        Assert.Equal(root.Combine("a", "b.dll"), SafePath.CombineUnderRoot(root.Path, "a/b.dll"));
        // A trailing separator on the root itself still counts as under the root. A sibling whose
        // name starts with the root's path does not, so the check is not a plain string-prefix
        // test.
        Assert.True(SafePath.IsUnderRoot(root.Path, root.Path + Path.DirectorySeparatorChar));
        Assert.False(SafePath.IsUnderRoot(root.Path, root.Path + "-sibling"));
    }

    [Fact]
    public void ReparsePointChecks_RefuseASymbolicLinkInTheChain()
    {
        using TempDirectory root = new();
        Directory.CreateDirectory(root.Combine("real"));
        Directory.CreateSymbolicLink(root.Combine("link"), root.Combine("real"));
        string throughLink = root.Combine("link", "file.json");

        // Both the whole-chain check and the check under a root refuse a path whose directory is a
        // symbolic link.
        Assert.Throws<PathSecurityException>(() => SafePath.EnsurePathChainHasNoReparsePoints(throughLink));
        Assert.Throws<PathSecurityException>(() => SafePath.EnsureNoReparsePoints(root.Path, throughLink));
        // Segments that do not exist yet pass, so a missing directory is not treated as a reparse
        // point.
        SafePath.EnsureNoReparsePoints(root.Path, root.Combine("real", "missing", "file.json"));
    }
}
