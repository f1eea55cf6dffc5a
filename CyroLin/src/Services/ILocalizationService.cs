using System.ComponentModel;

namespace CyroLin.Services;

public interface ILocalizationService : INotifyPropertyChanged
{
    string CurrentLanguage { get; }
    ILocalizedTexts Texts { get; }
    string[] AvailableLanguages { get; }
    void SetLanguage(string language);
    string this[string key] { get; }
}

/// <summary>The texts of the current language; views bind them through the indexer.</summary>
public interface ILocalizedTexts
{
    string this[string key] { get; }
}
