using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using CyroLin.Services;
using CyroLin.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CyroLin.Tests.Startup;

public class OnboardingTests
{
    [AvaloniaTheory]
    [InlineData("", "Введите ключ активации.")]
    [InlineData("XX1-AAAAAAAAAAAAAAAAAAAAAAAAAAA-abcdef", "Неизвестный префикс ключа.")]
    [InlineData("SL1-AAAA-abcdef", "Неверная длина данных ключа.")]
    [InlineData("SL1-AAAAAAAAAAAAAAAAAAAAAAAAAAA-000000", "Контрольная сумма не совпадает.")]
    [InlineData("SL1AAAA", "Неверный формат ключа.")]
    [InlineData("SL1-A!A-abcdef", "Некорректные данные ключа.")]
    [InlineData("vnkey:AAAA", "VNKEY_SECRET не задан в сборке приложения. Пересоберите клиент с параметром -p:VnkeySecret=YOUR_SECRET.")]
    public async Task Activation_BadKeys_AreRefusedLocally_WithTheirMessage(string key, string message)
    {
        using var services = await TestSetup.ServicesAsync();
        var vm = services.GetRequiredService<OnboardingViewModel>();
        services.GetRequiredService<ILocalizationService>().SetLanguage("Русский");

        vm.ActivationKey = key;
        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.True(vm.HasError);
        Assert.Equal(message, vm.ErrorMessage);
        Assert.Equal("", await services.GetRequiredService<ILocalStorageRepository>().LoadActivationKeyAsync());
    }

    [AvaloniaFact]
    public async Task Activation_WellFormedKey_IsRefusedByTheMaster_AndNothingIsStored()
    {
        var (master, url) = TestSetup.StartMaster();
        using var _ = master;
        using var services = await TestSetup.ServicesAsync(url);
        var loc = services.GetRequiredService<ILocalizationService>();
        loc.SetLanguage("English");
        var vm = services.GetRequiredService<OnboardingViewModel>();
        bool activated = false;
        vm.OnActivated += () => activated = true;

        vm.ActivationKey = "https://sub.example/key/abc";
        Assert.True(vm.IsKeyValidated);
        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.True(vm.HasError);
        Assert.StartsWith(loc["Onboarding_ErrorGeneral"], vm.ErrorMessage);
        Assert.Contains("Access key is not valid.", vm.ErrorMessage);
        Assert.False(await TestSetup.WaitUntilAsync(() => activated, 1));
        Assert.Equal("", await services.GetRequiredService<ILocalStorageRepository>().LoadActivationKeyAsync());
    }

    [AvaloniaFact]
    public async Task Trial_InputErrors_AndTheMastersRefusal()
    {
        var (master, url) = TestSetup.StartMaster();
        using var _ = master;
        using var services = await TestSetup.ServicesAsync(url);
        var loc = services.GetRequiredService<ILocalizationService>();
        var vm = services.GetRequiredService<OnboardingViewModel>();

        vm.OpenTrialDialogCommand.Execute(null);
        Assert.True(vm.IsTrialDialogOpen && vm.IsTrialChoosePhase);
        vm.ChooseTrialEmailCommand.Execute(null);
        Assert.True(vm.IsTrialEmailPhase);

        vm.TrialEmail = " ";
        await vm.SendTrialCodeCommand.ExecuteAsync(null);
        Assert.Equal(loc["Trial_Email_Invalid"], vm.TrialInlineError);
        Assert.True(vm.HasTrialInlineError && vm.IsTrialEmailPhase);

        vm.TrialEmail = "user@example.org";
        await vm.SendTrialCodeCommand.ExecuteAsync(null);
        Assert.Equal("Trial is not available for this device.", vm.TrialInlineError);
        Assert.True(vm.IsTrialEmailPhase);
        Assert.False(vm.IsRequestingTrial);

        vm.BackToTrialEmailCommand.Execute(null);
        vm.TrialCode = "";
        await vm.ConfirmTrialCodeCommand.ExecuteAsync(null);
        Assert.Equal(loc["Trial_Code_Empty"], vm.TrialInlineError);

        vm.BackToTrialChooseCommand.Execute(null);
        Assert.True(vm.IsTrialChoosePhase);
        Assert.False(vm.HasTrialInlineError);
        vm.CloseTrialDialogCommand.Execute(null);
        Assert.False(vm.IsTrialDialogOpen);
    }

    private static async Task<(string Manifest, string File, byte[] Bytes)> WriteUpdateAsync(string version)
    {
        var dir = Directory.CreateTempSubdirectory("cyrolin-update").FullName;
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        var file = Path.Combine(dir, "CyroLin-setup.bin");
        await File.WriteAllBytesAsync(file, bytes);
        var manifest = Path.Combine(dir, "latest.json");
        await File.WriteAllTextAsync(manifest, JsonSerializer.Serialize(new
        {
            version, force_update = true, url = "/updates/CyroLin-setup.bin",
            sha256 = Convert.ToHexString(SHA256.HashData(bytes)), size = bytes.Length,
        }));
        return (manifest, file, bytes);
    }

    [AvaloniaFact]
    public async Task MandatoryUpdate_ShowsTheOverlay_AndDownloadsWithProgress()
    {
        var (manifest, file, bytes) = await WriteUpdateAsync("9.9.9");
        var (master, url) = TestSetup.StartMaster(manifest, file);
        using var _ = master;
        using var services = await TestSetup.ServicesAsync(url);
        var vm = services.GetRequiredService<OnboardingViewModel>();

        Assert.True(await TestSetup.WaitUntilAsync(() => vm.IsUpdateOverlayVisible));
        Assert.Contains("9.9.9", vm.UpdateMessage);

        var seen = new List<int>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.UpdateDownloadProgress)) seen.Add(vm.UpdateDownloadProgress); };
        await vm.InstallUpdateCommand.ExecuteAsync(null);
        Assert.True(await TestSetup.WaitUntilAsync(() => vm.UpdateDownloadProgress == 100));
        Assert.Contains(seen, p => p is > 0 and < 100);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(Path.Combine(UpdateService.DownloadDirectory, "CyroLin-setup.bin")));
    }

    [AvaloniaFact]
    public async Task Update_OfTheRunningVersion_ShowsNoOverlay()
    {
        var (manifest, file, _) = await WriteUpdateAsync("1.0.0");
        var (master, url) = TestSetup.StartMaster(manifest, file);
        using var _ = master;
        using var services = await TestSetup.ServicesAsync(url);
        var vm = services.GetRequiredService<OnboardingViewModel>();
        var updates = services.GetRequiredService<IUpdateService>();

        Assert.Equal(Models.UpdateCheckStatus.NoUpdate, (await updates.CheckForUpdateDetailedAsync()).Status);
        Assert.False(await TestSetup.WaitUntilAsync(() => vm.IsUpdateOverlayVisible, 1));
    }

    [AvaloniaFact]
    public async Task Update_WhoseFileDoesNotMatchItsManifest_IsRefused()
    {
        var (manifest, file, _) = await WriteUpdateAsync("9.9.9");
        await File.WriteAllBytesAsync(file, new byte[300_000]);
        var (master, url) = TestSetup.StartMaster(manifest, file);
        using var _ = master;
        using var services = await TestSetup.ServicesAsync(url);
        var updates = services.GetRequiredService<IUpdateService>();

        var update = await updates.CheckForUpdateAsync();
        Assert.NotNull(update);
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAndInstallAsync(update!, _ => { }));
    }
}
