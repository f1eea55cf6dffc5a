namespace CyroLin.Services.ShadowLink
{
    public class ServerConnectionInfo
    {
        public string Host { get; set; } = "";
        public int Port { get; set; } = 443;
        public string PublicKey { get; set; } = "";
        public string PSK { get; set; } = "";
        public string? CoverDomain { get; set; }
        public bool PortHoppingEnabled { get; set; }
        public int PortHopInterval { get; set; } = 300;
        public int? WsPort { get; set; }
        public string? WsPath { get; set; }
        public string? CdnHost { get; set; }
        public string? RelayEndpoint { get; set; }
    }
}
