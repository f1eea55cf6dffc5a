namespace CyroLin.Models;

/// <summary>The node and transport that last carried traffic, preferred on the next connect.</summary>
public class LastGoodNodeEntry
{
    public string ServerId { get; set; } = "";
    public string Host { get; set; } = "";
    public DateTime SucceededAt { get; set; }
    public int Port { get; set; }
    public string Transport { get; set; } = "";
    public double ThroughputKbps { get; set; }
    public DateTime ThroughputMeasuredAt { get; set; }
}
