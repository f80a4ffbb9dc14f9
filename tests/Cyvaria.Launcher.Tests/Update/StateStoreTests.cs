/*
 * Tests the three JSON state stores: the install receipt, the trust state and the update journal.
 * Each test saves a value, loads it back and checks a field. Then AssertRefused overwrites the
 * same file, first with broken JSON and then with an oversized document, expecting both loads to
 * throw LauncherException.
 */
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Tests.Update;

public sealed class StateStoreTests
{
    [Fact]
    public void InstalledStateStore_RoundTripsAndRefusesCorruptOrOversizedFiles()
    {
        using TempDirectory temp = new();
        string path = temp.Combine("installed-state.json");
        JsonInstalledStateStore store = new(path);
        store.Save(new InstalledState
        {
            Version = "1.2.0",
            Files = [new InstalledFile { Path = "bin/game.dll", SizeBytes = 4, Sha256 = new string('a', 64) }]
        });

        Assert.Equal("bin/game.dll", Assert.Single(store.Load()!.Files).Path);
        // Must run after the round trip, because it overwrites the store's file.
        AssertRefused(path, () => store.Load());
    }

    [Fact]
    public void TrustStateStore_RoundTripsAndRefusesCorruptOrOversizedFiles()
    {
        using TempDirectory temp = new();
        using TestSigner signer = new("added-1");
        string path = temp.Combine("trust-state.json");
        JsonTrustStateStore store = new(path);
        store.Save(TrustState.Empty with
        {
            RotationSequence = 2,
            AddedKeys = [new PersistedTrustKey(signer.KeyId, "ECDSA-P256-SHA256", signer.PublicKeyBase64)],
            RevokedKeyIds = ["old-1"]
        });

        TrustState loaded = store.Load()!;
        // One tuple compares the sequence, the added key id and the revoked id.
        Assert.Equal((2L, "added-1", "old-1"), (loaded.RotationSequence, loaded.AddedKeys[0].KeyId, loaded.RevokedKeyIds[0]));
        AssertRefused(path, () => store.Load());
    }

    [Fact]
    public void JournalStore_RoundTripsAndRefusesCorruptOrOversizedFiles()
    {
        using TempDirectory temp = new();
        string path = temp.Combine("journal.json");
        JsonUpdateJournalStore store = new(path);
        store.Save(new UpdateJournal
        {
            TransactionId = Guid.NewGuid().ToString("N"),
            State = UpdateJournalState.Prepared,
            CreatedAtUtc = TestManifests.Now,
            UpdatedAtUtc = TestManifests.Now,
            ReleaseId = "release-2.0.0",
            ManifestSha256 = new string('c', 64),
            Version = "2.0.0",
            Channel = "production",
            ClientRoot = temp.Combine("Client"),
            StagingRoot = temp.Combine("staging"),
            BackupRoot = temp.Combine("backup"),
            Files =
            [
                new UpdateJournalFile { RelativePath = "bin/game.dll", ExpectedSha256 = new string('b', 64), ExpectedSizeBytes = 4, Action = UpdatePlanAction.Install }
            ]
        });

        Assert.Equal(UpdateJournalState.Prepared, store.Load()!.State);
        AssertRefused(path, () => store.Load());
    }

    private static void AssertRefused(string path, Func<object?> load)
    {
        // Malformed JSON must surface as LauncherException, not as a parser exception.
        File.WriteAllText(path, "{ not json");
        Assert.Throws<LauncherException>(load);
        // Valid JSON whose padding alone is 5,242,880 bytes; the test expects the load refused
        // even though it would parse.
        File.WriteAllText(path, "{\"pad\":\"" + new string('x', 5 * 1024 * 1024) + "\"}");
        Assert.Throws<LauncherException>(load);
    }
}
