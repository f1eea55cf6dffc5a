using CommunityToolkit.Mvvm.ComponentModel;

namespace CyroLin.Models;

/// <summary>One VPN server of the subscription's list; bound by the server list, so it raises change notifications.</summary>
public partial class ServerInfo : ObservableObject
{
    [ObservableProperty] private string _id = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _country = "";
    [ObservableProperty] private string _countryCode = "";
    [ObservableProperty] private string _host = "";
    [ObservableProperty] private int _port;
    [ObservableProperty] private string _protocol = "";
    [ObservableProperty] private string _region = "";
    /// <summary>Round-trip time in milliseconds; null until measured or when unreachable.</summary>
    [ObservableProperty] private int? _ping;
    [ObservableProperty] private bool _isFavorite;
    [ObservableProperty] private bool _isSample;
    [ObservableProperty] private bool _isSelected;

    /// <summary>Endpoints whose TCP connect time stands for this server's ping.</summary>
    public List<PingTarget> PingTargets { get; set; } = new();
}

public class PingTarget
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
}
