/*
 * Loopback address and port for a local socket, plus its buffer size.
 */
namespace NorleRex.Constants.SystmOne;

public static class SystmOneSocketConstants
{
    public const int Port = 40700;
    public const int BufferSize = 10_000_000; // 10 million bytes
    public const string IPAddress = "127.0.0.1";
}
