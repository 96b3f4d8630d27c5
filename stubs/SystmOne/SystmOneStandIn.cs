// Stand-in for the SystmOne client's integration socket: listens on the loopback address and port the
// widget uses and answers its requests from a JSON file (User, Organization, Patient, or Error), read
// again on every request so that a tester can change the patient or log out while it runs.
using System.Net;
using System.Net.Sockets;
using NorleRex.Constants.SystmOne;
using NorleRex.Services;

namespace SystmOne;

public sealed class SystmOneStandIn(string dataFile) : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Parse(SystmOneSocketConstants.IPAddress), SystmOneSocketConstants.Port);

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = AnswerAsync(client);
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                await using var writer = new StreamWriter(stream);
                var request = await SystmOneMessage.ReadAsync(reader);
                if (request == null) return;
                var data = SystmOneMessage.Parse(await File.ReadAllTextAsync(dataFile));
                var answer = data.Error != null ? new SystmOneMessage { Error = data.Error }
                    : request.Request == SystmOneMessage.LoginRequest ? new SystmOneMessage { User = data.User, Organization = data.Organization }
                    : new SystmOneMessage { Patient = data.Patient };
                await answer.WriteAsync(writer);
            }
            catch (IOException)
            {
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
