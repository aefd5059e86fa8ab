/*
 * Holds one sample of CPU, RAM, GPU and network readings as init-only nullable values, so a
 * reading that wasn't obtained stays null instead of reading as zero.
 */
namespace PelsaTo.App.Models
{
    /// <summary>One complete sampling snapshot.</summary>
    public sealed class MonitoringSnapshot
    {
        public double? CpuUsagePercent { get; init; }
        public double? CpuTemperatureC { get; init; }
        public double? RamUsedGb { get; init; }
        public double? RamTotalGb { get; init; }
        public double? RamUsagePercent { get; init; }
        public double? GpuUsagePercent { get; init; }
        public double? GpuTemperatureC { get; init; }
        public double? VramUsedGb { get; init; }
        public double? VramTotalGb { get; init; }

        /// <summary>Network throughput, bytes/sec.</summary>
        public double? NetDownBytesPerSec { get; init; }
        /// <summary>
        /// Upload counterpart of NetDownBytesPerSec, also in bytes per second.
        /// </summary>
        public double? NetUpBytesPerSec { get; init; }
    }
}
