using System;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core;
using QuaroFen.Tortenix.Workbench.Core.Pacs;
using QuaroFen.Tortenix.Workbench.Core.Pacs.Formats;

// Uses the library's public surface only.
//   pacs <H10301|H10302|C1000-35|C1000-48> <card number> [facility code]
//   hid <seconds>
if (args.Length >= 3 && args[0] == "pacs")
{
    ulong card = ulong.Parse(args[2]);
    ulong facility = args.Length > 3 ? ulong.Parse(args[3]) : 0;
    try
    {
        switch (args[1])
        {
            case "H10301":
                Show(new H10301Serializer(), ((byte)facility, (ushort)card), v => $"facility code {v.Item1}, card number {v.Item2}");
                break;
            case "H10302":
                Show(new H10302Serializer(), card, v => $"card number {v}");
                break;
            case "C1000-35":
                Show(new Corporate1000_35BitsSerializer(), ((ushort)facility, (uint)card), v => $"facility code {v.Item1}, card number {v.Item2}");
                break;
            case "C1000-48":
                Show(new Corporate1000_48BitsSerializer(), ((uint)facility, (uint)card), v => $"facility code {v.Item1}, card number {v.Item2}");
                break;
            default:
                Console.Error.WriteLine($"Unknown format {args[1]}");
                return 2;
        }
    }
    catch (Exception e) when (e is InvalidOperationException || e is PacsFormatException)
    {
        Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
        return 1;
    }

    return 0;
}

if (args.Length == 2 && args[0] == "hid")
{
    using var core = new WorkbenchCore();
    core.HidDeviceStateChanged += (_, e) =>
        Console.WriteLine($"{e.State}: {e.Device.GetManufacturer()} {e.Device.GetProductName()} serial {e.Device.GetSerialNumber()} ({e.Device})");
    core.StartHidTracking();
    Console.WriteLine($"Tracking HID devices for {args[1]} s");
    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[1])));
    core.StopHidTracking();
    Console.WriteLine("Tracking stopped");
    return 0;
}

Console.Error.WriteLine("usage: pacs <H10301|H10302|C1000-35|C1000-48> <card number> [facility code]");
Console.Error.WriteLine("       hid <seconds>");
return 2;

static void Show<T>(IPacsSerializer<T, byte[]> serializer, T value, Func<T, string> describe)
{
    byte[] stream = serializer.Serialize(value);
    Console.WriteLine($"encoded: {Convert.ToHexString(stream)}");
    Console.WriteLine($"decoded: {describe(serializer.Deserialize(stream))}");
}
