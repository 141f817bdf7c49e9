namespace Elrano.Update.Client;

public sealed record UpdateDownloadProgress(UpdateDownloadPhase Phase, long BytesReceived, long ExpectedBytes)
{
    /// <summary>0 to 100; 0 while the expected size is unknown.</summary>
    public double Percent => ExpectedBytes <= 0 ? 0 : Math.Clamp(100.0 * BytesReceived / ExpectedBytes, 0, 100);
}
