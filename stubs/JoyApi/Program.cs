// Stand-in for the backend ("Joy" API). Usage: JoyApi <address, e.g. http://127.0.0.1:5080/> <data.json>
using JoyApi;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: JoyApi <address> <data.json>");
    return 1;
}
using var standIn = new JoyApiStandIn(args[0], args[1]);
standIn.Start();
Console.WriteLine($"Backend stand-in listening on {args[0]}; press Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);
return 0;
