using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyroLin.Services;

namespace CyroLin.ViewModels;

/// <summary>
/// Экран соглашения: тексты документов на текущем языке; «Принять» доступно после галочки и
/// сохраняет отпечаток принятой версии.
/// </summary>
public partial class LegalAgreementViewModel : ViewModelBase
{
    private readonly ILocalizationService _loc;
    private readonly ILocalStorageRepository _storage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAccept))]
    private bool _isAgreed;

    [ObservableProperty] private IReadOnlyList<LegalLine> _lines = Array.Empty<LegalLine>();

    public ILocalizedTexts Loc => _loc.Texts;
    public bool CanAccept => IsAgreed;

    /// <summary>Raised once the agreement is accepted and saved.</summary>
    public event Action? Accepted;

    public LegalAgreementViewModel(ILocalizationService localizationService, ILocalStorageRepository storage)
    {
        _loc = localizationService;
        _storage = storage;
        Lines = BuildLines(_loc.CurrentLanguage);
        _loc.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Loc));
            Lines = BuildLines(_loc.CurrentLanguage);
        };
    }

    [RelayCommand]
    private async Task AcceptAsync()
    {
        if (!CanAccept) return;
        await _storage.SaveAcceptedAgreementFingerprintAsync(LegalDocuments.AgreementFingerprint);
        Accepted?.Invoke();
    }

    /// <summary>One entry per text line; an empty line before a line becomes space above it.</summary>
    private static IReadOnlyList<LegalLine> BuildLines(string language)
    {
        var lines = new List<LegalLine>();
        bool gap = false;
        foreach (var line in LegalDocuments.Get(language).Split("\r\n"))
        {
            if (line.Length == 0) { gap = lines.Count > 0; continue; }
            lines.Add(new LegalLine(line, new Thickness(0, gap ? 14 : 2, 0, 0)));
            gap = false;
        }
        return lines;
    }
}

public sealed record LegalLine(string Text, Thickness Margin);
