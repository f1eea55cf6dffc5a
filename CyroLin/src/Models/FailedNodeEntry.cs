/*
 * Records when a host failed, alongside a thirty-minute lifetime constant.
 */
using System;

namespace CyroLin.Models
{
    public class FailedNodeEntry
    {
        public string   Host     { get; set; } = "";
        public DateTime FailedAt { get; set; }

        public const int TtlMinutes = 30;
    }
}
