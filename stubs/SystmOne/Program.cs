// Stand-in for the SystmOne client's integration socket. Usage: SystmOne <data.json>
using SystmOne;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: SystmOne <data.json>");
    return 1;
}
using var standIn = new SystmOneStandIn(args[0]);
standIn.Start();
Console.WriteLine("SystmOne stand-in listening; press Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);
return 0;
