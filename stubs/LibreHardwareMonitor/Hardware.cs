// Stand-in for LibreHardwareMonitorLib (stubs/LibreHardwareMonitor), which the package registry does
// not serve and whose sensors need a Windows driver. It holds only the members Dallazo's
// WindowsHardwareSensors calls, and it reads nothing: Open finds no device, so Hardware stays empty
// and every reading comes back absent, as on a machine where the driver finds no sensors.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
}

public enum SensorType
{
    Voltage,
    Clock,
    Temperature,
    Load,
    Power,
    SmallData,
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    float? Value { get; }
    SensorType SensorType { get; }
    string Name { get; }
}

public interface IParameter
{
}

public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }

    /// <summary>The devices found by <see cref="Open"/>: none in this stand-in.</summary>
    public IList<IHardware> Hardware => _hardware;

    public void Open() => _hardware.Clear();

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware) hardware.Accept(visitor);
    }
}
