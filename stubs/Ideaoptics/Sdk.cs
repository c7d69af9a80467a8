// Stand-in for the vendor's Ideaoptics SDK, which simulates spectrometers: the USB side.
// IDEAOPTICS_USB_COUNT sets how many simulated USB devices LoadAllSpectrometers finds (default 2).
using Ideaoptics.Common.Data;

namespace Ideaoptics.SDK;

public interface ISpectrometer
{
    string GetSerialNumber();
    string GetTypeName();
    bool Open();
    void Close();
    List<double> GetWavelength();
    int GetPixelNumber();
    bool SetIntegrationTime(double ms);
    double GetIntegrationTime();
    bool SetTriggerMode(TriggerMode mode);
    bool GetSpectrum(out SpectrumData? spectrum);
    bool ClearSpectrumBuffer(int timeoutMs);
    bool FinishAcquire();
    bool EnableTEC();
    bool DisableTEC();
    bool ReadTECCurrentTemperature(ref double celsius);
    bool ReadTECPresetTemperature(ref double celsius);
    bool SetTECPresetTemperature(double celsius);
}

public sealed class Spectrometers : IDisposable
{
    private readonly List<SimulatedSpectrometer> _loaded = new();

    public List<ISpectrometer> LoadAllSpectrometers()
    {
        string? setting = Environment.GetEnvironmentVariable("IDEAOPTICS_USB_COUNT");
        int count = string.IsNullOrEmpty(setting) ? 2 : int.Parse(setting);
        // A rescan finds the same devices on the same USB ports again.
        while (_loaded.Count < count)
            _loaded.Add(new SimulatedSpectrometer($"USB{_loaded.Count + 1:D4}", "SIM-USB2048", 2048, 200, 1100));
        return _loaded.Take(count).Cast<ISpectrometer>().ToList();
    }

    public void Dispose()
    {
        foreach (var dev in _loaded)
            dev.Close();
    }
}
