using System.Collections.Generic;
using System.Linq;

namespace CyroLin.Services;

/// <summary>
/// Решает, пора ли пересобрать кор-конфиг из-за списка приложений мимо VPN.
/// Два источника: меняется сам список (правка путей, обновление) и на устройстве
/// появляется приложение оттуда, которого в двигателе ещё нет.
/// </summary>
public sealed class ExcludedAppsWatcher : IDisposable
{
    private readonly Func<IReadOnlyCollection<string>> _applied;
    private readonly Func<IReadOnlyCollection<string>> _current;
    private readonly Action<string> _rebuild;
    private readonly bool _subscribed;

    /// <param name="applied">пакеты, с которыми собран текущий двигатель</param>
    /// <param name="current">пакеты из списка прямо сейчас</param>
    /// <param name="rebuild">пересобрать и перезапустить с указанием причины</param>
    public ExcludedAppsWatcher(
        Func<IReadOnlyCollection<string>> applied,
        Func<IReadOnlyCollection<string>> current,
        Action<string> rebuild,
        bool watchList = true)
    {
        // Checked here so later calls never hit a null delegate.
        _applied = applied ?? throw new ArgumentNullException(nameof(applied));
        _current = current ?? throw new ArgumentNullException(nameof(current));
        _rebuild = rebuild ?? throw new ArgumentNullException(nameof(rebuild));

        if (watchList)
        {
            // The event is static, so without Dispose this instance stays referenced and keeps
            // rebuilding after its owner is gone.
            BypassDomainsProvider.Changed += CheckList;
            _subscribed = true;
        }
    }

    public void Dispose()
    {
        // Unsubscribes only when the constructor subscribed, so a watcher created with watchList
        // false never touches the event.
        if (_subscribed)
            BypassDomainsProvider.Changed -= CheckList;
    }

    /// <summary>Список поменялся — пересобрать, если реально разошёлся.</summary>
    public void CheckList()
    {
        // Both lists are read fresh on every check; reordering entries or adding spaces alone
        // never triggers a rebuild.
        if (Differs(_applied(), _current()))
            _rebuild("список приложений мимо VPN изменился");
    }

    /// <summary>
    /// На устройстве появилось приложение — пересобрать, если оно есть в списке.
    /// </summary>
    public void OnPackageAdded(string package, bool replacing)
    {
        // Replacing events are ignored even for listed packages, because an update of an app
        // already on the list does not change what the engine was built with.
        if (InstallNeedsRebuild(package, replacing, _current()))
            _rebuild("установлено приложение из списка мимо VPN: " + package);
    }

    /// <summary>Расходятся ли два списка, с точностью до порядка и пробелов.</summary>
    public static bool Differs(IEnumerable<string> applied, IEnumerable<string> current)
        => !Normalize(applied).SetEquals(Normalize(current));

    /// <summary>
    /// Стоит ли пересборки по пришедшему событию об установке пакета.
    /// Обновление существующего приложения (ACTION_PACKAGE_REPLACED) пересобирать
    /// не нужно.
    /// </summary>
    public static bool InstallNeedsRebuild(string package, bool replacing, IEnumerable<string> current)
        => !replacing
           && !string.IsNullOrWhiteSpace(package)
           && Normalize(current).Contains(package.Trim());

    /// <summary>
    /// Null lists count as empty, null or blank entries are dropped, and entries are trimmed, so ["
    /// a", "a", ""] becomes {"a"}. Comparison is ordinal, so case differences still count as a
    /// change.
    /// </summary>
    private static HashSet<string> Normalize(IEnumerable<string> list)
        => new(
            (list ?? Array.Empty<string>())
                .Select(p => p?.Trim() ?? string.Empty)
                .Where(p => p.Length > 0),
            StringComparer.Ordinal);
}
