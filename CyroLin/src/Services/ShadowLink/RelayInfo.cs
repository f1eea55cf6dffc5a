/*
 * Holds a relay's host, port and token; strings start empty, not null.
 */
namespace CyroLin.Services.ShadowLink;

public class RelayInfo
{
    public string Host { get; set; } = "";
    /// <summary>
    /// Defaults to 443 when unset; no range check is done.
    /// </summary>
    public int Port { get; set; } = 443;
    public string Token { get; set; } = "";
}
