/*
 * Checks SecretStore on secrets.dat in a temporary folder, sealed by LinuxSecretProtector with
 * MemoryKey keys. Values survive into a new store, the file holds no plain text, an import takes
 * one trimmed key, a wrong key throws and leaves the file's bytes as they were, and a keyring key
 * that fails gives way to the file's key. HelpCatalogTests checks each help topic's article and
 * the agent overview.
 */
using System.Security.Cryptography;
using System.Text;
using Calrizo.Wallet.Help;
using Calrizo.Wallet.Secrets;
using Xunit;

namespace Calrizo.Wallet.Tests;

// The secrets file is sealed by a key kept apart from it; a store with another key must neither
// read it nor write over it.
public class SecretStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calrizo-secrets-").FullName;
    private string File_ => Path.Combine(_folder, "secrets.dat");

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The service key goes in the slot that the last test calls the keyring; key is the one the
    /// file was sealed with.
    /// </summary>
    private SecretStore Store(MemoryKey key, MemoryKey service = null) =>
        new(File_, new LinuxSecretProtector(service, key));

    [Fact]
    public void SecretsSurviveANewStoreAndTheFileHoldsNoPlainText()
    {
        var key = new MemoryKey();
        var first = Store(key);
        var changes = 0;
        first.Changed += () => changes++;
        first.Set("openrouter", "sk-or-v1-plain-value");
        first.Set("typesafe", "apikey_other");

        var second = Store(key);
        Assert.Equal("sk-or-v1-plain-value", second.Get("openrouter"));
        Assert.True(second.Remove("typesafe"));
        Assert.False(second.Remove("typesafe"));
        Assert.False(Store(key).Has("typesafe"));
        Assert.Null(Store(key).Get("typesafe"));
        // Only the two Set calls on the first store are counted; the Remove happens on another
        // store.
        Assert.Equal(2, changes);
        Assert.DoesNotContain("sk-or-v1", Encoding.UTF8.GetString(File.ReadAllBytes(File_)));
    }

    [Theory]
    [InlineData("  sk-or-v1-abc\r\n", true)]
    [InlineData(" \n", false)]
    [InlineData("sk-or-v1-abc\nsk-or-v1-def", false)]
    public void ImportTakesOneTrimmedKeyFromAFile(string content, bool stored)
    {
        var file = Path.Combine(_folder, "key.txt");
        File.WriteAllText(file, content);
        var store = Store(new MemoryKey());
        Assert.Equal(stored, store.ImportFromFile("openrouter", file));
        Assert.Equal(stored ? "sk-or-v1-abc" : null, store.Get("openrouter"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnotherKeyNeitherReadsNorOverwritesTheFile(bool otherKeyExists)
    {
        var key = new MemoryKey();
        Store(key).Set("openrouter", "sk-or-v1-abc");
        var before = File.ReadAllBytes(File_);

        // With no other key at all, the failed calls must not create one, as the check on
        // other.Value shows.
        var other = new MemoryKey { Value = otherKeyExists ? RandomNumberGenerator.GetBytes(32) : null };
        var wrong = Store(other);
        Assert.Throws<CryptographicException>(() => wrong.Get("openrouter"));
        Assert.Throws<CryptographicException>(() => wrong.Set("typesafe", "apikey_x"));

        Assert.Equal(before, File.ReadAllBytes(File_));
        Assert.Equal(otherKeyExists, other.Value is not null);
        Assert.Equal("sk-or-v1-abc", Store(key).Get("openrouter"));
    }

    [Fact]
    public void AKeyringKeyThatDoesNotOpenTheFileGivesWayToTheKeyFileAndTakesItsKey()
    {
        var file = new MemoryKey();
        Store(file).Set("openrouter", "sk-or-v1-abc");
        var keyring = new MemoryKey { Value = RandomNumberGenerator.GetBytes(32) };

        // The random keyring key cannot open the file, so the store falls back to the file's key
        // and copies it into the keyring.
        Assert.Equal("sk-or-v1-abc", Store(file, keyring).Get("openrouter"));
        Assert.Equal(file.Value, keyring.Value);
    }
}

// The Help window, the Help page and the agent's help tool list Topics and read each one.
public class HelpCatalogTests
{
    [Fact]
    public void EveryTopicHasATitledArticleAndAnUnknownOneThrows()
    {
        foreach (var topic in HelpCatalog.Topics)
        {
            // Each article starts with a heading of its title, and the agent overview lists each
            // topic as "- topic: ".
            Assert.StartsWith("# " + HelpCatalog.Title(topic), HelpCatalog.Get(topic));
            Assert.Contains("- " + topic + ": ", HelpCatalog.OverviewForAgent());
        }
        Assert.Throws<KeyNotFoundException>(() => HelpCatalog.Get("no-such-topic"));
    }
}
