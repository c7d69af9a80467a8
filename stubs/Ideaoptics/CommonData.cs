// Stand-in for the vendor's Ideaoptics SDK, which simulates spectrometers: the data types that
// the simulated devices hand back. Written from the drivers' calls, not from the vendor's SDK.
namespace Ideaoptics.Common.Data;

public sealed class SpectrumData
{
    // One intensity a pixel, in ADC counts.
    public double[] Spectrum { get; set; } = Array.Empty<double>();
}

public enum AcquisitionMode
{
    Continuous = 0,
    SoftwareTrigger = 1,
    ExternalTrigger = 2,
}

public sealed class TriggerMode
{
    public AcquisitionMode Mode { get; set; }
    // Frames taken on each trigger.
    public int N { get; set; } = 1;
}
