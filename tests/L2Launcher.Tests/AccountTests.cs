using L2Launcher.Accounts;
using L2Launcher.Security;

namespace L2Launcher.Tests;

public class AccountTests
{
    [Fact]
    public async Task AddAndRemoveAccountsThroughThePage()
    {
        using var launcher = new Harness();
        await launcher.AddAccounts("hero", "alt");

        var accounts = launcher.Shell.State.GetProperty("accounts").EnumerateArray().ToList();
        Assert.Equal(["alt", "hero"], accounts.Select(a => a.GetProperty("name").GetString()));
        Assert.All(accounts, a => Assert.True(a.GetProperty("hasPassword").GetBoolean()));
        var file = File.ReadAllText(Path.Combine(launcher.Root, "data", "launcher.json"));
        Assert.Contains("\"hero\"", file);
        Assert.DoesNotContain("pw-hero", file);

        var reloaded = launcher.Store.Load();
        Assert.Equal("pw-hero", launcher.Store.GetPassword(AccountStore.Find(reloaded, "HERO")!));

        await launcher.Send(new { type = "removeAccount", name = "hero" });
        Assert.Equal(["alt"], launcher.Store.Load().Accounts.Select(a => a.Name));
        Assert.Single(launcher.Shell.State.GetProperty("accounts").EnumerateArray());

        await launcher.Send(new { type = "addAccount", name = "bad name", password = "pw" });
        Assert.Equal(["accountInvalid"], launcher.Shell.NoticeKeys);
        Assert.Equal(["alt"], launcher.Store.Load().Accounts.Select(a => a.Name));
    }

    [Fact]
    public void MigratesTheFirstLegacyFileOnlyWhenThereIsNoCurrentOne()
    {
        var root = Path.Combine(Path.GetTempPath(), "l2launcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            string Write(string name, string json)
            {
                File.WriteAllText(Path.Combine(root, name), json);
                return Path.Combine(root, name);
            }

            var recent = Write("recent.json", "{\"language\":\"pt\",\"accounts\":[{\"name\":\"old\"}]}");
            var older = Write("older.json", "{\"language\":\"ru\"}");
            var store = new AccountStore(Path.Combine(root, "current", "launcher.json"), new DpapiPasswordProtector());

            var migrated = store.LoadOrMigrate(Path.Combine(root, "missing.json"), recent, older);
            Assert.Equal("pt", migrated.Language);
            Assert.Equal("old", Assert.Single(migrated.Accounts).Name);
            Assert.True(File.Exists(recent));

            store.Save(new LauncherSettings { Language = "es" });
            Assert.Equal("es", store.LoadOrMigrate(recent).Language);

            Write("current/launcher.json", "{\"language\":\"xx\"}");
            Assert.Equal("en", store.Load().Language);
            Write("current/launcher.json", "{ not json");
            Assert.Empty(store.Load().Accounts);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void APasswordThatNoLongerDecryptsReadsAsNotSaved()
    {
        var store = new AccountStore(Path.GetTempFileName(), new DpapiPasswordProtector());
        Assert.Null(store.GetPassword(new SavedAccount { Name = "hero", ProtectedPassword = "not base64!" }));
        Assert.Null(store.GetPassword(new SavedAccount { Name = "hero", ProtectedPassword = Convert.ToBase64String(new byte[40]) }));
    }
}
