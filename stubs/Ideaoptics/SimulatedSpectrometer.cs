// Stand-in for the vendor's Ideaoptics SDK, which simulates spectrometers: one simulated device,
// reached over USB or, when it has an endpoint, over Ethernet. It sends nothing anywhere.
using System.Diagnostics;
using Ideaoptics.Common.Data;

namespace Ideaoptics;

internal sealed class SimulatedSpectrometer : SDK.ISpectrometer, NET.SDK.ISpectrometer
{
    private const double Ambient = 25.0;      // °C the sensor drifts back to with the TEC off
    private const double TecSeconds = 2.0;    // time constant of the sensor's temperature
    private const double MaxCounts = 65535;   // 16-bit ADC

    private readonly string _serial, _model;
    private readonly string? _endpoint;       // ip:port of an Ethernet device, null for USB
    private readonly double[] _wavelengths;
    private readonly object _state = new();
    private readonly object _acquire = new();
    private readonly Random _noise;

    private bool _open;
    private double _integrationMs = 100;
    private TriggerMode _trigger = new();
    private string _lastError = "";
    private bool _tecOn;
    private double _presetC = Ambient, _sensorC = Ambient;
    private readonly Stopwatch _sinceTemperature = Stopwatch.StartNew();

    public SimulatedSpectrometer(string serial, string model, int pixels, double firstNm, double lastNm, string? endpoint = null)
    {
        _serial = serial;
        _model = model;
        _endpoint = endpoint;
        _noise = new Random(serial.GetHashCode());
        _wavelengths = Enumerable.Range(0, pixels).Select(i => firstNm + (lastNm - firstNm) * i / (pixels - 1)).ToArray();
    }

    public string GetSerialNumber() => _serial;
    public string GetTypeName() => _model;
    public int GetPixelNumber() => _wavelengths.Length;
    public List<double> GetWavelength() => _wavelengths.ToList();

    public bool Open()
    {
        lock (_state) return _open = true;
    }

    public bool Connect()
    {
        if (!NET.SDK.Wrapper.ConfiguredEndpoints().Contains(_endpoint!))
            return Fail($"no spectrometer answers at {_endpoint}");
        lock (NET.SDK.Wrapper.Connected) NET.SDK.Wrapper.Connected.Add(_endpoint!);
        return Open();
    }

    public void Close()
    {
        lock (_state) _open = false;
        if (_endpoint != null)
            lock (NET.SDK.Wrapper.Connected) NET.SDK.Wrapper.Connected.Remove(_endpoint);
        FinishAcquire();
    }

    public bool GetLastError(out string message)
    {
        lock (_state) message = _lastError;
        return true;
    }

    public bool SetIntegrationTime(double ms)
    {
        if (ms < 1 || ms > 60000)
            return Fail($"integration time {ms} ms is outside 1 to 60000 ms");
        lock (_state)
        {
            if (NotOpen()) return false;
            _integrationMs = ms;
            return true;
        }
    }

    public double GetIntegrationTime()
    {
        lock (_state) return _integrationMs;
    }

    public bool ReadIntegrationTime(ref double ms)
    {
        lock (_state)
        {
            if (NotOpen()) return false;
            ms = _integrationMs;
            return true;
        }
    }

    public bool SetTriggerMode(TriggerMode mode)
    {
        if (!Enum.IsDefined(typeof(AcquisitionMode), mode.Mode))
            return Fail($"unknown trigger mode {mode.Mode}");
        lock (_state)
        {
            if (NotOpen()) return false;
            _trigger = mode;
            return true;
        }
    }

    public bool GetSpectrum(out SpectrumData? spectrum) => Acquire(out spectrum);
    public bool GetSpectrum(out SpectrumData? spectrum, bool dark) => Acquire(out spectrum);
    public bool GetAllPixels(out SpectrumData? spectrum, bool dark) => Acquire(out spectrum);

    // Integrates for the set time, then reads out a spectrum of a lamp's broad band and one
    // emission line; the signal grows with the integration time up to the ADC's limit.
    private bool Acquire(out SpectrumData? spectrum)
    {
        spectrum = null;
        double ms;
        lock (_state)
        {
            if (NotOpen()) return false;
            ms = _integrationMs;
        }
        lock (_acquire)
        {
            // FinishAcquire pulses: the reads waiting now end at once, with no spectrum.
            if (Monitor.Wait(_acquire, TimeSpan.FromMilliseconds(ms)))
                return Fail("acquisition finished early");
        }
        lock (_noise)
            spectrum = new SpectrumData
            {
                Spectrum = _wavelengths.Select(nm =>
                {
                    double shape = Math.Exp(-Math.Pow((nm - 550) / 180, 2)) + 0.6 * Math.Exp(-Math.Pow((nm - 800) / 4, 2));
                    return Math.Round(Math.Min(MaxCounts, 1000 + ms * 10 * shape + _noise.Next(-5, 6)));
                }).ToArray(),
            };
        return true;
    }

    public bool ClearSpectrumBuffer(int timeoutMs)
    {
        lock (_state) return !NotOpen();
    }

    public bool FinishAcquire()
    {
        lock (_acquire) Monitor.PulseAll(_acquire);
        return true;
    }

    public bool EnableTEC() => SwitchTec(true);
    public bool DisableTEC() => SwitchTec(false);

    private bool SwitchTec(bool on)
    {
        lock (_state)
        {
            if (NotOpen()) return false;
            UpdateTemperature();
            _tecOn = on;
            return true;
        }
    }

    public bool ReadTECCurrentTemperature(ref double celsius) => GetTECCurrentTemperature(ref celsius);

    public bool GetTECCurrentTemperature(ref double celsius)
    {
        lock (_state)
        {
            if (NotOpen()) return false;
            UpdateTemperature();
            celsius = Math.Round(_sensorC, 2);
            return true;
        }
    }

    public bool ReadTECPresetTemperature(ref double celsius) => GetTECPresetTemperature(ref celsius);

    public bool GetTECPresetTemperature(ref double celsius)
    {
        lock (_state)
        {
            if (NotOpen()) return false;
            celsius = _presetC;
            return true;
        }
    }

    public bool SetTECPresetTemperature(double celsius)
    {
        lock (_state)
        {
            if (NotOpen()) return false;
            UpdateTemperature();
            _presetC = celsius;
            return true;
        }
    }

    // The sensor moves toward the preset while the TEC is on, back toward ambient while it is off.
    private void UpdateTemperature()
    {
        double target = _tecOn ? _presetC : Ambient;
        _sensorC = target + (_sensorC - target) * Math.Exp(-_sinceTemperature.Elapsed.TotalSeconds / TecSeconds);
        _sinceTemperature.Restart();
    }

    // Called under _state: a call on a device that is not open fails and says so.
    private bool NotOpen()
    {
        if (!_open) Fail("device is not open");
        return !_open;
    }

    private bool Fail(string message)
    {
        lock (_state) _lastError = message;
        return false;
    }
}
