// Stand-in for the vendor's Ideaoptics SDK, which simulates spectrometers: the Ethernet side.
// IDEAOPTICS_NET_DEVICES lists the simulated devices as comma-separated ip:port endpoints
// (default 127.0.0.1:5000). Nothing is sent on any network.
using System.Net;
using System.Net.Sockets;
using Ideaoptics.Common.Data;

namespace Ideaoptics.NET.SDK;

public interface ISpectrometer
{
    bool Connect();
    void Close();
    bool GetLastError(out string message);
    string GetSerialNumber();
    string GetTypeName();
    int GetPixelNumber();
    List<double> GetWavelength();
    bool SetIntegrationTime(double ms);
    bool ReadIntegrationTime(ref double ms);
    // dark: subtract the dark level; the simulated devices have none to subtract.
    bool GetSpectrum(out SpectrumData? spectrum, bool dark);
    bool GetAllPixels(out SpectrumData? spectrum, bool dark);
    bool FinishAcquire();
    bool EnableTEC();
    bool DisableTEC();
    bool GetTECCurrentTemperature(ref double celsius);
    bool GetTECPresetTemperature(ref double celsius);
    bool SetTECPresetTemperature(double celsius);
}

public enum SpectrometerStatus
{
    Idle,
    Connected,
}

public sealed class DiscoveredSpectrometer
{
    public string PCIP { get; set; } = "";
    public int PCPort { get; set; }
    public string SpectrometerIP { get; set; } = "";
    public int SpectrometerPort { get; set; }
    public string SerialNumber { get; set; } = "";
    public SpectrometerStatus Status { get; set; }
}

public static class Wrapper
{
    // Endpoints of the simulated devices that a connection holds now.
    internal static readonly HashSet<string> Connected = new();

    internal static List<string> ConfiguredEndpoints()
    {
        string? setting = Environment.GetEnvironmentVariable("IDEAOPTICS_NET_DEVICES");
        return (string.IsNullOrEmpty(setting) ? "127.0.0.1:5000" : setting!)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
    }

    internal static string SerialOf(string ip, int port) => $"NET{ip.Replace(".", "")}P{port}";

    public static List<DiscoveredSpectrometer> DiscoverSpectrometers(string localIp)
    {
        if (!IPAddress.TryParse(localIp, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException($"'{localIp}' is not an IPv4 address", nameof(localIp));
        return ConfiguredEndpoints().Select(endpoint =>
        {
            int colon = endpoint.LastIndexOf(':');
            string ip = endpoint.Substring(0, colon);
            int port = int.Parse(endpoint.Substring(colon + 1));
            lock (Connected)
                return new DiscoveredSpectrometer
                {
                    PCIP = localIp,
                    PCPort = port,
                    SpectrometerIP = ip,
                    SpectrometerPort = port,
                    SerialNumber = SerialOf(ip, port),
                    Status = Connected.Contains(endpoint) ? SpectrometerStatus.Connected : SpectrometerStatus.Idle,
                };
        }).ToList();
    }

    public static ISpectrometer? GetSpectrometer(string localIp, int localPort, string spIp, int spPort) =>
        new SimulatedSpectrometer(SerialOf(spIp, spPort), "SIM-NET1024", 1024, 350, 1050, $"{spIp}:{spPort}");
}
