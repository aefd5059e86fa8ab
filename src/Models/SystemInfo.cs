/*
 * Stores a PC spec as strings that default to "N/A" and lists that start empty, and
 * ToClipboardText formats them into a banner followed by bracketed sections of aligned label/value
 * rows.
 */
using System.Collections.Generic;
using System.Text;

namespace PelsaTo.App.Models
{
    /// <summary>
    /// PC spec. Every field is a human-readable string, "N/A" when it couldn't be determined.
    /// </summary>
    public sealed class SystemInfo
    {
        /// <summary>Full spec as labelled plain text.</summary>
        public string ToClipboardText()
        {
            // Labels are padded to 13 characters so the colons line up: "Motherboard" (11) gets
            // two spaces before ": ".
            static string Row(string label, string value) => "  " + label.PadRight(13) + ": " + value;

            var sb = new StringBuilder();
            // Each heading is preceded by a blank line, which separates the sections.
            void Section(string title) { sb.AppendLine(); sb.AppendLine($"[{title}]"); }

            sb.AppendLine("========================================");
            sb.AppendLine("  PELSATO  —  PC Spec");
            sb.AppendLine("========================================");
            Section("System");
            sb.AppendLine(Row("OS", Os));
            sb.AppendLine(Row("Motherboard", Motherboard));
            Section("CPU");
            sb.AppendLine(Row("Processor", Cpu));
            sb.AppendLine(Row("Clock", CpuClock));
            Section("GPU");
            // An empty list prints a single N/A row; one adapter is labelled plainly, while
            // several are numbered from 1 ("Adapter 1", "Adapter 2").
            if (Gpus.Count == 0) sb.AppendLine(Row("Adapter", "N/A"));
            else for (int i = 0; i < Gpus.Count; i++)
                sb.AppendLine(Row(Gpus.Count == 1 ? "Adapter" : $"Adapter {i + 1}", Gpus[i]));
            Section("Memory");
            sb.AppendLine(Row("Total", RamTotal));
            // Unlike GPUs and drives, an empty module list adds no N/A row, so only the Total line
            // appears.
            for (int i = 0; i < MemoryModules.Count; i++) sb.AppendLine(Row($"Module {i + 1}", MemoryModules[i]));
            Section("Storage");
            if (Storage.Count == 0) sb.AppendLine(Row("Drive", "N/A"));
            else for (int i = 0; i < Storage.Count; i++)
                sb.AppendLine(Row(Storage.Count == 1 ? "Drive" : $"Drive {i + 1}", Storage[i]));
            Section("Display");
            sb.AppendLine(Row("Display", Display));
            Section("Runtime");
            sb.AppendLine(Row(".NET", DotNetRuntime));
            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        public string Os { get; set; } = "N/A";
        public string Cpu { get; set; } = "N/A";
        public string CpuClock { get; set; } = "N/A";
        /// <summary>One entry per adapter. Empty when undetermined.</summary>
        public List<string> Gpus { get; set; } = new();
        public string RamTotal { get; set; } = "N/A";
        /// <summary>One entry per installed memory module.</summary>
        public List<string> MemoryModules { get; set; } = new();
        public string Motherboard { get; set; } = "N/A";
        /// <summary>One entry per drive. Empty when undetermined.</summary>
        public List<string> Storage { get; set; } = new();
        public string Display { get; set; } = "N/A";
        public string DotNetRuntime { get; set; } = "N/A";
    }
}
