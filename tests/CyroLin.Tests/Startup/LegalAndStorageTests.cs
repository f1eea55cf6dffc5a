using System.Text;
using Avalonia.Headless.XUnit;
using CyroLin.Services;
using CyroLin.ViewModels;
using CyroLin.Views;
using Microsoft.Extensions.DependencyInjection;

namespace CyroLin.Tests.Startup;

public class LegalAgreementTests
{
    [AvaloniaFact]
    public async Task Accept_NeedsTheCheckbox_SavesTheFingerprint_AndLeadsOn()
    {
        using var services = await TestSetup.ServicesAsync();
        var storage = services.GetRequiredService<ILocalStorageRepository>();
        var vm = services.GetRequiredService<LegalAgreementViewModel>();
        var window = new LegalAgreementWindow { DataContext = vm };
        window.Show();
        int accepted = 0;
        vm.Accepted += () => accepted++;

        Assert.False(vm.CanAccept);
        await vm.AcceptCommand.ExecuteAsync(null);
        Assert.Equal(0, accepted);
        Assert.Equal("", await storage.LoadAcceptedAgreementFingerprintAsync());

        vm.IsAgreed = true;
        Assert.True(vm.CanAccept);
        await vm.AcceptCommand.ExecuteAsync(null);
        Assert.Equal(1, accepted);
        Assert.Equal(LegalDocuments.AgreementFingerprint, await storage.LoadAcceptedAgreementFingerprintAsync());
        window.AllowClose();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Text_FollowsTheLanguage()
    {
        using var services = await TestSetup.ServicesAsync();
        var loc = services.GetRequiredService<ILocalizationService>();
        loc.SetLanguage("Русский");
        var vm = services.GetRequiredService<LegalAgreementViewModel>();
        Assert.Equal("ПОЛИТИКА КОНФИДЕНЦИАЛЬНОСТИ", vm.Lines[0].Text);

        loc.SetLanguage("English");
        Assert.Equal(LegalDocuments.Get("English").Split("\r\n")[0], vm.Lines[0].Text);
        Assert.Equal("Accept", vm.Loc["Legal_Accept"]);
        Assert.DoesNotContain(vm.Lines, l => l.Text.Length == 0);
    }
}

public class StorageTests
{
    private static string StorageFile => Path.Combine(TestSetup.StorageDirectory, "cyrolin.dat");

    [AvaloniaFact]
    public async Task Settings_RoundTripThroughTheEncryptedFile()
    {
        using (var services = await TestSetup.ServicesAsync("http://127.0.0.1:7777"))
        {
            var storage = services.GetRequiredService<ILocalStorageRepository>();
            var state = await storage.LoadAppStateAsync();
            state.Language = "English";
            await storage.SaveAppStateAsync(state);
        }

        var raw = await File.ReadAllBytesAsync(StorageFile);
        Assert.DoesNotContain("7777", Encoding.UTF8.GetString(raw));

        var fresh = new LocalStorageRepository();
        var loaded = await fresh.LoadAppStateAsync();
        Assert.Equal("http://127.0.0.1:7777", loaded.MasterUrl);
        Assert.Equal("English", loaded.Language);
    }

    [AvaloniaFact]
    public async Task PlainJsonFile_IsReadAndReEncrypted()
    {
        (await TestSetup.ServicesAsync()).Dispose();
        await File.WriteAllTextAsync(StorageFile, "{\"MasterUrl\":\"http://127.0.0.1:5080\",\"Language\":\"English\"}");

        var state = await new LocalStorageRepository().LoadAppStateAsync();
        Assert.Equal("http://127.0.0.1:5080", state.MasterUrl);
        Assert.DoesNotContain("5080", await File.ReadAllTextAsync(StorageFile));
        Assert.Equal("English", (await new LocalStorageRepository().LoadAppStateAsync()).Language);
    }

    [AvaloniaFact]
    public async Task FailedNodes_AreKeptOnceEach_NewestFirst_AndCapped()
    {
        using var services = await TestSetup.ServicesAsync();
        var storage = services.GetRequiredService<ILocalStorageRepository>();

        await storage.RecordFailedNodesAsync(Enumerable.Range(0, 25).Select(i => $"n{i}.example"));
        await storage.RecordFailedNodesAsync(new[] { "n0.example", " ", "n0.example" });
        var failed = await storage.LoadRecentlyFailedNodesAsync();

        Assert.Equal(20, failed.Count);
        Assert.Equal("n0.example", failed[0].Host);
        Assert.Single(failed, f => f.Host == "n0.example");
    }

    [AvaloniaFact]
    public async Task AFailedWrite_IsReportedToTheCaller()
    {
        using var services = await TestSetup.ServicesAsync();
        var storage = services.GetRequiredService<ILocalStorageRepository>();
        // The encrypted file is written through cyrolin.dat.tmp; a folder in its place makes the write fail.
        var blocker = Directory.CreateDirectory(StorageFile + ".tmp");
        try
        {
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => storage.SaveActivationKeyAsync("https://sub.example/key/lost"));
        }
        finally { blocker.Delete(); }
    }

    [AvaloniaFact]
    public async Task UnreadableFile_IsNotOverwritten()
    {
        (await TestSetup.ServicesAsync()).Dispose();
        var garbage = Encoding.ASCII.GetBytes("CLE1" + new string('x', 64));
        await File.WriteAllBytesAsync(StorageFile, garbage);

        var storage = new LocalStorageRepository();
        var state = await storage.LoadAppStateAsync();
        state.Language = "English";
        await storage.SaveAppStateAsync(state);

        Assert.Equal(garbage, await File.ReadAllBytesAsync(StorageFile));
    }
}
