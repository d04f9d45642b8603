/*
 * Reads CPU and GPU sensors through LibreHardwareMonitor's Computer, which is opened on the first
 * Read and reused until Dispose. Each Read holds a lock and refreshes every hardware node and its
 * sub-hardware through UpdateVisitor. It then walks the top-level hardware: CPU entries fill
 * scalar fields passed by ref, each GPU entry yields one GpuReading, and both append to a shared
 * temperature list. A failed open is remembered so later reads return a default Sample without
 * retrying, and any exception during a read also gives the default. Dispose closes the Computer
 * under the same lock, and every read after it returns the default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using LibreHardwareMonitor.Hardware;
using Dallazo.Core.Models;

namespace Dallazo.Core.Windows.Sensors;

/// <summary>
/// CPU package power, core voltage, CPU load, CPU/GPU temperatures, and per-GPU load + VRAM, read
/// in-process through LibreHardwareMonitorLib. Missing readings are surfaced as null rather than zero,
/// and any failure yields an empty sample.
/// Instances are disposable because the library holds driver handles.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareSensors : IDisposable
{
    /// <summary>
    /// VRAM values are in bytes, and any field stays null when no matching sensor reported a usable
    /// value.
    /// </summary>
    public readonly record struct GpuReading(
        string Name, double? LoadPercent, double? TempC, long? VramUsedBytes, long? VramTotalBytes,
        double? CoreClockMhz, double? MemoryClockMhz, double? PowerW);

    /// <summary>
    /// default(Sample) leaves every member null, including Temperatures and Gpus, so disposed,
    /// unopened and failed reads return null lists rather than empty ones.
    /// </summary>
    internal readonly record struct Sample(
        double? CpuPackagePowerWatts, double? CpuCoreVoltageVolts,
        IReadOnlyList<TemperatureSensor> Temperatures)
    {
        public double? CpuLoadPercent { get; init; }
        public double? CpuTempC { get; init; }
        public double? CpuClockMhz { get; init; }
        public IReadOnlyList<GpuReading>? Gpus { get; init; }
    }

    /// <summary>
    /// Guards _computer, _openFailed and _disposed so Close cannot run while a read is walking the
    /// hardware.
    /// </summary>
    private readonly object _gate = new();
    private readonly UpdateVisitor _visitor = new();
    private Computer? _computer;
    private bool _openFailed;
    private bool _disposed;

    internal Sample Read()
    {
        lock (_gate)
        {
            if (_disposed) return default;
            try
            {
                var computer = EnsureOpen();
                if (computer is null) return default;
                // Values are refreshed here first; the loop below only reads sensor.Value.
                computer.Accept(_visitor);

                double? power = null, voltage = null, load = null, cpuTemp = null, clock = null;
                var temps = new List<TemperatureSensor>();
                var gpus = new List<GpuReading>();
                foreach (var hardware in computer.Hardware)
                {
                    if (hardware.HardwareType == HardwareType.Cpu)
                    {
                        // With two CPU entries, power, voltage and load keep the first CPU's
                        // values because they are set only while null, but cpuTemp and clock are
                        // overwritten by the last CPU, and temps gets one "CPU" entry per CPU.
                        ReadCpu(hardware, ref power, ref voltage, ref load, ref cpuTemp, ref clock, temps);
                    }
                    else if (hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
                    {
                        gpus.Add(ReadGpu(hardware, temps));
                    }
                }
                return new Sample(power, voltage, temps) { CpuLoadPercent = load, CpuTempC = cpuTemp, CpuClockMhz = clock, Gpus = gpus };
            }
            catch
            {
                return default;
            }
        }
    }

    private Computer? EnsureOpen()
    {
        if (_computer is not null) return _computer;
        if (_openFailed) return null;
        try
        {
            var computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
            computer.Open();
            _computer = computer;
            return computer;
        }
        catch
        {
            // Driver missing, ACL failure, or an incompatible library build: remember and stop trying.
            _openFailed = true;
            return null;
        }
    }

    private static void ReadCpu(IHardware cpu, ref double? power, ref double? voltage, ref double? load,
        ref double? cpuTemp, ref double? clock, List<TemperatureSensor> temps)
    {
        double? packageTemp = null, coreTempMax = null, clockMax = null;
        foreach (var sensor in cpu.Sensors)
        {
            // Missing or NaN readings are skipped, so they never take a first-match slot or affect
            // a maximum.
            if (sensor.Value is not { } v || float.IsNaN(v)) continue;
            var value = (double)v;
            switch (sensor.SensorType)
            {
                case SensorType.Power:
                    if (power is null && Contains(sensor.Name, "Package")) power = value;
                    break;
                case SensorType.Voltage:
                    if (voltage is null && Contains(sensor.Name, "Core")) voltage = value;
                    break;
                case SensorType.Load:
                    if (load is null && Contains(sensor.Name, "Total")) load = value;
                    break;
                case SensorType.Clock:
                    // The highest core clock wins: sensors at 3600, 4200 and 3900 MHz give 4200.
                    if (Contains(sensor.Name, "Core") && (clockMax is null || value > clockMax)) clockMax = value;
                    break;
                case SensorType.Temperature:
                    // A Package, Tdie or Tctl reading is preferred and the first one found is
                    // kept; any other temperature feeds a maximum used only when none of those
                    // exists, so Core #1 at 55 and Core #2 at 61 give 61.
                    if (Contains(sensor.Name, "Package") || Contains(sensor.Name, "Tdie") || Contains(sensor.Name, "Tctl"))
                        packageTemp ??= value;
                    else if (coreTempMax is null || value > coreTempMax)
                        coreTempMax = value;
                    break;
            }
        }
        cpuTemp = packageTemp ?? coreTempMax;
        clock = clockMax;
        if (cpuTemp is { } celsius) temps.Add(new TemperatureSensor("CPU", celsius));
    }

    private static GpuReading ReadGpu(IHardware gpu, List<TemperatureSensor> temps)
    {
        double? load = null, temp = null, core = null, memory = null, power = null;
        long? vramUsed = null, vramTotal = null;
        foreach (var sensor in gpu.Sensors)
        {
            if (sensor.Value is not { } v || float.IsNaN(v)) continue;
            var value = (double)v;
            switch (sensor.SensorType)
            {
                case SensorType.Load:
                    if (load is null && Contains(sensor.Name, "Core")) load = value;
                    break;
                case SensorType.Clock:
                    // A clock sensor counts as memory clock only if it did not just fill the core
                    // slot.
                    if (core is null && Contains(sensor.Name, "Core")) core = value;
                    else if (memory is null && Contains(sensor.Name, "Memory")) memory = value;
                    break;
                case SensorType.Power:
                    if (power is null && (Contains(sensor.Name, "Package") || Contains(sensor.Name, "GPU Power") || Contains(sensor.Name, "Total")))
                        power = value;
                    break;
                case SensorType.Temperature:
                    // Only the first core temperature is kept and recorded, so each GPU adds at
                    // most one "GPU" entry to temps.
                    if (temp is null && Contains(sensor.Name, "Core"))
                    {
                        temp = value;
                        temps.Add(new TemperatureSensor("GPU", value));
                    }
                    break;
                case SensorType.SmallData: // VRAM is published as MB in SmallData.
                    // Megabytes become bytes by multiplying by 1048576, so 8192 MB gives
                    // 8589934592; the cast drops any fractional byte.
                    if (vramUsed is null && Contains(sensor.Name, "Memory Used")) vramUsed = (long)(value * 1048576);
                    else if (vramTotal is null && Contains(sensor.Name, "Memory Total")) vramTotal = (long)(value * 1048576);
                    break;
            }
        }
        // A null hardware name falls back to "GPU".
        return new GpuReading(gpu.Name ?? "GPU", load, temp, vramUsed, vramTotal, core, memory, power);
    }

    /// <summary>
    /// Matching is an ordinal, case-insensitive substring test, and a null sensor name never
    /// matches.
    /// </summary>
    private static bool Contains(string? haystack, string needle) =>
        haystack is not null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // An exception from Close is swallowed so _computer is still cleared, and _disposed
            // makes a second Dispose a no-op.
            try { _computer?.Close(); } catch { /* driver already gone */ }
            _computer = null;
        }
    }

    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        /// <summary>
        /// Update is called on each hardware node and then recursively on its sub-hardware; sensors
        /// and parameters get no work of their own here.
        /// </summary>
        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware) sub.Accept(this);
        }

        public void VisitSensor(ISensor sensor) { }

        public void VisitParameter(IParameter parameter) { }
    }
}
