/*
 * Tests the base storage pieces. The JSON settings store saves values, raises Changed per key and
 * is read back by a fresh store over the same folder. The provider credential store keeps existing
 * keys when a write fails on a locked file, and it reads an older plaintext key as written. The
 * user data cipher round-trips bytes and cannot read data sealed under another machine id.
 */
using System.Security.Cryptography;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;

namespace AIAcademy.Tests.Base;

public class SettingsAndCipherTests
{
    /// <summary>
    /// A machine id provider with a fixed id, so two ciphers can be built that differ only in the
    /// id passed in.
    /// </summary>
    private sealed record FixedMachine(string MachineId) : IMachineIdProvider
    {
        public bool IsOsDerived => false;
    }

    [Fact]
    public async Task Settings_round_trip_raise_Changed_and_survive_a_new_store()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var storage = new SharedStorage(root);
        var store = new JsonAppSettingsStore(storage, "ai-academy");
        var changed = new List<string>();
        store.Changed += (_, e) => changed.Add(e.Key);

        await store.SetAsync("ui.culture", "fr");
        await store.SetAsync("lists", new List<string> { "a", "b" });

        Assert.Equal("fr", store.Get<string>("ui.culture"));
        // Changed fires once per SetAsync, in call order.
        Assert.Equal(["ui.culture", "lists"], changed);
        // A new store over a new SharedStorage on the same root proves the values were written to
        // disk.
        var reopened = new JsonAppSettingsStore(new SharedStorage(root), "ai-academy");
        Assert.Equal(["a", "b"], reopened.Get<List<string>>("lists"));
        // A missing key returns the given default, here 7.
        Assert.Equal(7, reopened.Get("missing", 7));
    }

    [Fact]
    public async Task Setting_a_provider_key_while_the_file_is_locked_keeps_the_stored_keys()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // The same folder is passed for both arguments; the credentials file lands at
        // credentials/providers.json under it.
        var storage = new SharedStorage(root, root);
        await new JsonProviderCredentialStore(storage).SetAsync("cloud-openai", new ProviderCredential { ApiKey = "sk-a" });
        var store = new JsonProviderCredentialStore(storage);

        // FileShare.None holds the file exclusively, so the second write fails with an
        // IOException.
        using (new FileStream(Path.Combine(root, "credentials", "providers.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() => store.SetAsync("cloud-anthropic", new ProviderCredential { ApiKey = "sk-b" }));

        // The earlier key is still readable after the failed write.
        Assert.Equal("sk-a", (await store.GetAsync("cloud-openai"))!.ApiKey);
    }

    [Fact]
    public async Task An_older_plaintext_provider_key_loads_as_written_even_when_it_reads_as_base64()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "credentials"));
        // An older file with the key stored in plain text; "test" also parses as base64, so the
        // store must not take it for encrypted data.
        await File.WriteAllTextAsync(Path.Combine(root, "credentials", "providers.json"), """{"cloud-openai":{"apiKey":"test"}}""");

        var stored = await new JsonProviderCredentialStore(new SharedStorage(root, root)).GetAsync("cloud-openai");

        Assert.Equal("test", stored!.ApiKey);
    }

    [Fact]
    public void Cipher_round_trips_and_another_machine_cannot_read()
    {
        var mine = new UserDataCipherAdapter(new FixedMachine("machine-one"));
        var other = new UserDataCipherAdapter(new FixedMachine("machine-two"));
        var secret = "learner progress"u8.ToArray();

        var sealedBytes = mine.Encrypt(secret);

        Assert.True(mine.LooksEncrypted(sealedBytes));
        Assert.Equal(secret, mine.Decrypt(sealedBytes));
        // Decrypting under a different machine id throws a cryptographic exception instead of
        // returning bytes.
        Assert.ThrowsAny<CryptographicException>(() => other.Decrypt(sealedBytes));
    }
}
