/*
 * Runs the first-run screen, which has three routes: activation by a typed or pasted key, a
 * multi-step trial request, and a blocking update overlay. For key activation, editing
 * ActivationKey revalidates it, and ActivateAsync sends the normalized key to the account service,
 * then raises OnActivated on the UI thread. For the trial, OpenTrialDialog resets state,
 * SendTrialCodeAsync gets a session token, ConfirmTrialCodeAsync trades that token plus the code
 * for an access key, activates it and shows success, and ConfirmTrialSuccess finally raises
 * OnActivated. The trial screen shown is chosen by the phase flags, which SetTrialPhase sets
 * together. The constructor starts an update check that can show the overlay, and
 * InstallUpdateAsync acts on what that check stored.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyroLin.Services;

namespace CyroLin.ViewModels;

public partial class OnboardingViewModel : ViewModelBase
{
    private readonly IAccountService _accountService;
    private readonly ILocalizationService _loc;
    private readonly ITrialService _trialService;
    private readonly IUpdateService _updateService;

    [ObservableProperty] private bool _isUpdateOverlayVisible;
    [ObservableProperty] private bool _isUpdateDownloading;
    [ObservableProperty] private int _updateDownloadProgress;
    /// <summary>
    /// Set only by CheckForForceUpdateAsync, and only for a forced update; while it is null,
    /// InstallUpdateAsync does nothing.
    /// </summary>
    private Models.UpdateInfo? _pendingUpdate;

    [ObservableProperty] private string _updateMessage = string.Empty;

    [ObservableProperty] private string _activationKey = string.Empty;

    [ObservableProperty] private string _errorMessage = string.Empty;

    [ObservableProperty] private bool _isActivating;

    [ObservableProperty] private bool _hasError;

    [ObservableProperty] private bool _isKeyValidated;

    [ObservableProperty] private bool _isTrialDialogOpen;

    [ObservableProperty] private bool _isTrialChoosePhase;

    [ObservableProperty] private bool _isTrialEmailPhase;

    [ObservableProperty] private bool _isTrialCodePhase;

    /// <summary>
    /// IsTrialErrorPhase is computed, so the change is re-raised for it and bound views refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrialErrorPhase))]
    private bool _isRequestingTrial;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrialErrorPhase))]
    private bool _hasTrialError;

    [ObservableProperty] private bool _trialSuccess;

    [ObservableProperty] private string _trialEmail = string.Empty;

    [ObservableProperty] private string _trialCode = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTrialInlineError))]
    private string _trialInlineError = string.Empty;

    [ObservableProperty] private string _trialStatusMessage = string.Empty;

    [ObservableProperty] private string _trialErrorMessage = string.Empty;

    [ObservableProperty] private string _trialSuccessDaysText = string.Empty;

    [ObservableProperty] private string _trialSuccessTrafficText = string.Empty;

    [ObservableProperty] private string _trialSuccessDevicesText = string.Empty;

    [ObservableProperty] private bool _trialEmailSentNotice;

    /// <summary>
    /// Returned by step one and passed to step two; cleared only when the dialog is opened again.
    /// </summary>
    private string _trialSessionToken = string.Empty;

    /// <summary>
    /// True, когда под полем ввода есть текст ошибки.
    /// </summary>
    public bool HasTrialInlineError => !string.IsNullOrEmpty(TrialInlineError);

    /// <summary>
    /// True, когда надо показать экран «не получилось»: запрос не идёт, ошибка есть, успеха нет
    /// и ни один этап (выбор, адрес, код) не активен.
    /// </summary>
    public bool IsTrialErrorPhase => !IsRequestingTrial && HasTrialError && !TrialSuccess && !IsTrialChoosePhase && !IsTrialEmailPhase && !IsTrialCodePhase;

    public ILocalizedTexts Loc => _loc.Texts;

    public event Action? OnActivated;
    public Action<string>? OpenUrlHandler { get; set; }

    public OnboardingViewModel(IAccountService accountService, ILocalizationService localizationService, ITrialService trialService, IUpdateService updateService)
    {
        _accountService = accountService;
        _loc = localizationService;
        _trialService = trialService;
        _updateService = updateService;

        // Any change in the localization service re-raises Loc, so bindings re-read every text,
        // for example after a language switch.
        _loc.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Loc));

        // Started without awaiting, so the constructor returns before the check finishes.
        CheckForForceUpdateAsync().FireAndForget(nameof(CheckForForceUpdateAsync));
    }

    private async Task CheckForForceUpdateAsync()
    {
        try
        {
            var update = await _updateService.CheckForUpdateAsync();
            // Optional updates are ignored here; only a forced one opens the overlay.
            if (update == null || !update.ForceUpdate) return;
            _pendingUpdate = update;
            // The overlay text and visibility are set through the UI dispatcher.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                UpdateMessage = string.Format(_loc["Update_MandatoryMessage"]!, update.LatestVersion);
                IsUpdateOverlayVisible = true;
            });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        // Stops a second download from starting while one is already running.
        if (IsUpdateDownloading) return;
        var update = _pendingUpdate;
        if (update == null) return;
        IsUpdateDownloading = true;
        UpdateDownloadProgress = 0;
        try
        {
            await _updateService.DownloadAndInstallAsync(update, progress =>
            {
                // The progress callback is posted to the UI thread. For example, 42 shows the
                // downloading text with 42, and 100 switches to the installing text.
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateDownloadProgress = progress;
                    UpdateMessage = progress < 100
                        ? string.Format(_loc["Update_Downloading"]!, progress)
                        : _loc["Update_Installing"]!;
                });
            });
        }
        catch
        {
            // On failure the overlay stays visible with its first message, so the user can start
            // the install again.
            IsUpdateDownloading = false;
            UpdateDownloadProgress = 0;
            UpdateMessage = string.Format(_loc["Update_MandatoryMessage"]!, update.LatestVersion);
        }
    }

    partial void OnActivationKeyChanged(string value)
    {
        // Recomputed on every edit, and any edit also clears an error shown earlier.
        IsKeyValidated = !string.IsNullOrWhiteSpace(value) && AccessKeyValidator.IsValidKey(value);
        if (HasError)
        {
            HasError = false;
            ErrorMessage = string.Empty;
        }
    }

    public void ApplyPastedKey(string? pasted)
    {
        // Earlier errors are cleared first, so only this paste's outcome is shown.
        HasError = false;
        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(pasted))
        {
            ErrorMessage = _loc["Onboarding_ClipboardEmpty"]!;
            HasError = true;
            return;
        }

        var (valid, _, _) = AccessKeyValidator.Validate(pasted);
        if (!valid)
        {
            ErrorMessage = _loc["Onboarding_KeyInvalid"]!;
            HasError = true;
            return;
        }

        // Only a key that passed validation is stored, trimmed; the assignment runs
        // OnActivationKeyChanged, which updates IsKeyValidated.
        ActivationKey = pasted.Trim();
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(ActivationKey))
        {
            ErrorMessage = _loc["Onboarding_ErrorEmpty"]!;
            HasError = true;
            return;
        }
        HasError = false;
        ErrorMessage = string.Empty;
        IsActivating = true;
        try
        {
            var user = await _accountService.ActivateSubscriptionAsync(AccessKeyValidator.Normalize(ActivationKey));
            // An expired subscription ends with an error; the finally block still resets
            // IsActivating.
            if (user.IsExpired)
            {
                ErrorMessage = _loc["Onboarding_ErrorExpired"]!;
                HasError = true;
                return;
            }

            IsKeyValidated = false;

            // Posting means handlers run after this method has returned and IsActivating is false.
            Dispatcher.UIThread.Post(() => OnActivated?.Invoke());
        }
        catch (ArgumentException ex)
        {
            // The exception text is shown to the user as is.
            ErrorMessage = ex.Message;
            HasError = true;
        }
        catch (MasterUnreachableException ex)
        {
            DesktopDebugLog.Write("Activation", $"нет маршрута ({ex.Reason}): {ex.Message}");
            ErrorMessage = _loc[NoRouteTextKey(ex.Reason)]!;
            HasError = true;
        }
        catch (Exception ex)
        {
            // Adds the exception type and text to the general message, for example
            // "…\n(TimeoutException: …)".
            ErrorMessage = _loc["Onboarding_ErrorGeneral"]! + "\n(" + ex.GetType().Name + ": " + ex.Message + ")";
            HasError = true;
        }
        finally
        {
            IsActivating = false;
        }
    }

    /// <summary>
    /// Callers pass at most one true flag. Each call also clears the request, error, success and
    /// inline error state, so no earlier screen stays visible.
    /// </summary>
    private void SetTrialPhase(bool choose = false, bool email = false, bool code = false)
    {
        IsTrialChoosePhase = choose;
        IsTrialEmailPhase = email;
        IsTrialCodePhase = code;
        IsRequestingTrial = false;
        HasTrialError = false;
        TrialSuccess = false;
        TrialInlineError = string.Empty;
    }

    /// <summary>
    /// Выбор пробника «через Telegram» доступен только вне сборки Microsoft Store.
    /// </summary>
    public bool ShowTrialBot => !AppBuildInfo.IsStoreBuild;

    /// <summary>
    /// Начальный этап пробника: выбор способа, а без бота (<see cref="ShowTrialBot"/>) — сразу ввод адреса.
    /// </summary>
    private void SetTrialStartPhase()
    {
        if (ShowTrialBot) SetTrialPhase(choose: true);
        else SetTrialPhase(email: true);
    }

    [RelayCommand]
    private void OpenTrialDialog()
    {
        // Clears inputs, token and messages so a reopened dialog starts fresh; success and error
        // flags are cleared by SetTrialPhase.
        TrialEmail = string.Empty;
        TrialCode = string.Empty;
        _trialSessionToken = string.Empty;
        TrialErrorMessage = string.Empty;
        TrialStatusMessage = string.Empty;
        SetTrialStartPhase();
        IsTrialDialogOpen = true;
    }

    [RelayCommand]
    private void ChooseTrialEmail() => SetTrialPhase(email: true);

    [RelayCommand]
    private void OpenTrialBot()
    {
        if (!ShowTrialBot) return;
        OpenUrlHandler?.Invoke("https://t.me/example_trial_bot");
    }

    [RelayCommand]
    private void BackToTrialChoose()
    {
        // Without the bot option there is no choice screen, so going back closes the dialog.
        if (ShowTrialBot) SetTrialPhase(choose: true);
        else CloseTrialDialog();
    }

    [RelayCommand]
    private void BackToTrialEmail() => SetTrialPhase(email: true);

    /// <summary>
    /// Ключ текста ошибки на экране по причине недостижимости Master.
    /// </summary>
    internal static string NoRouteTextKey(MasterUnreachableReason reason) => reason switch
    {
        MasterUnreachableReason.NoBridgeAddress => "Onboarding_ErrorNoRouteNoBridge",
        MasterUnreachableReason.Intercepted => "Onboarding_ErrorNoRouteIntercepted",
        MasterUnreachableReason.PartnerSilent => "Onboarding_ErrorNoRoutePartnerSilent",
        _ => "Onboarding_ErrorNoRouteBridgeSilent",
    };

    /// <summary>Рукопожатие с Master: шаг 1 с адресом.</summary>
    [RelayCommand]
    private async Task SendTrialCodeAsync()
    {
        // Null-safe trim, so stray spaces around a pasted address do not fail validation.
        var email = (TrialEmail ?? string.Empty).Trim();
        if (!IsValidEmail(email))
        {
            TrialInlineError = _loc["Trial_Email_Invalid"]!;
            return;
        }

        TrialInlineError = string.Empty;
        // While the request runs, all phase flags are false and IsRequestingTrial is true, so only
        // the status text shows.
        IsTrialEmailPhase = false;
        IsRequestingTrial = true;
        TrialStatusMessage = _loc["Trial_Status_SendingCode"]!;
        try
        {
            var deviceId = DeviceIdService.GetDeviceId();
            // The token from step one is needed by ConfirmTrialCodeAsync.
            var sessionToken = await _trialService.RequestTrialOtpAsync(email, deviceId);
            _trialSessionToken = sessionToken;
            // Clears any code from an earlier attempt before the code screen opens.
            TrialCode = string.Empty;
            SetTrialPhase(code: true);
        }
        catch (MasterUnreachableException ex)
        {
            DesktopDebugLog.Write("Trial", $"нет маршрута ({ex.Reason}): {ex.Message}");
            IsRequestingTrial = false;
            SetTrialPhase(email: true);
            TrialInlineError = _loc[NoRouteTextKey(ex.Reason)]!;
        }
        catch (InvalidOperationException ex)
        {
            IsRequestingTrial = false;
            SetTrialPhase(email: true);
            TrialInlineError = ex.Message;
        }
        catch (Exception)
        {
            IsRequestingTrial = false;
            SetTrialPhase(email: true);
            TrialInlineError = _loc["Trial_ErrorGeneral"]!;
        }
    }

    /// <summary>Рукопожатие с Master: шаг 2 с кодом, успех ведёт дальше.</summary>
    [RelayCommand]
    private async Task ConfirmTrialCodeAsync()
    {
        var code = (TrialCode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            TrialInlineError = _loc["Trial_Code_Empty"]!;
            return;
        }

        TrialInlineError = string.Empty;
        // Follows the same pattern as step one, but failures return to the code screen.
        IsTrialCodePhase = false;
        IsRequestingTrial = true;
        TrialStatusMessage = _loc["Trial_Status_Confirming"]!;
        try
        {
            var result = await _trialService.ConfirmTrialOtpAsync(_trialSessionToken, code);
            // The key received from the trial is activated the same way as a key entered by hand.
            var user = await _accountService.ActivateSubscriptionAsync(result.AccessKey);
            if (user.IsExpired)
            {
                // No phase flag is set and HasTrialError becomes true, so IsTrialErrorPhase turns
                // true and TrialErrorMessage is shown; RetryTrial returns to the start phase.
                IsRequestingTrial = false;
                TrialErrorMessage = _loc["Onboarding_ErrorExpired"]!;
                HasTrialError = true;
                return;
            }

            // Zero or negative counts show a dash; the traffic limit shows ∞ through FormatBytes.
            TrialSuccessDaysText = string.Format(_loc["Trial_Success_Days"]!,
                result.TrialDays > 0 ? result.TrialDays.ToString() : "—");
            TrialSuccessTrafficText = string.Format(_loc["Trial_Success_Traffic"]!,
                FormatBytes(result.TrafficLimitBytes));
            TrialSuccessDevicesText = string.Format(_loc["Trial_Success_Devices"]!,
                result.DeviceLimit > 0 ? result.DeviceLimit.ToString() : "—");
            TrialEmailSentNotice = result.EmailSent;
            IsRequestingTrial = false;
            // OnActivated is not raised here; it waits for the user to acknowledge success through
            // ConfirmTrialSuccess.
            TrialSuccess = true;
        }
        catch (MasterUnreachableException ex)
        {
            // Экран кода остаётся, код можно ввести снова.
            DesktopDebugLog.Write("Trial", $"нет маршрута ({ex.Reason}): {ex.Message}");
            IsRequestingTrial = false;
            SetTrialPhase(code: true);
            TrialInlineError = _loc[NoRouteTextKey(ex.Reason)]!;
        }
        catch (InvalidOperationException ex)
        {
            IsRequestingTrial = false;
            SetTrialPhase(code: true);
            TrialInlineError = ex.Message;
        }
        catch (Exception)
        {
            IsRequestingTrial = false;
            SetTrialPhase(code: true);
            TrialInlineError = _loc["Trial_ErrorGeneral"]!;
        }
    }

    [RelayCommand]
    private void CloseTrialDialog() => IsTrialDialogOpen = false;

    [RelayCommand]
    private void RetryTrial()
    {
        // Clears the error text, while SetTrialStartPhase clears HasTrialError, which leaves the
        // error screen.
        TrialErrorMessage = string.Empty;
        SetTrialStartPhase();
    }

    [RelayCommand]
    private void ConfirmTrialSuccess()
    {
        Dispatcher.UIThread.Post(() => OnActivated?.Invoke());
    }

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254)
            return false;
        var atIndex = email.IndexOf('@');
        if (atIndex <= 0 || atIndex != email.LastIndexOf('@'))
            return false;
        string domain = email[(atIndex + 1)..];
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.') && !email.Contains(' ');
    }

    private static string FormatBytes(long bytes)
    {
        // Zero or negative means no limit. Integer division truncates: 524288000 gives "500 MB",
        // 1610612736 gives "1 GB", and 500000 gives "0 MB".
        if (bytes <= 0) return "∞";
        if (bytes < 1073741824) return $"{bytes / 1048576} MB";
        return $"{bytes / 1073741824} GB";
    }

    public event Action? OnExitRequested;

    [RelayCommand]
    private void ExitApp() => Dispatcher.UIThread.Post(() => OnExitRequested?.Invoke());
}
