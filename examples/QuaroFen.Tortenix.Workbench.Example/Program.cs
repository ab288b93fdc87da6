/*
 * Runs one of three demonstrations chosen by the first argument and returns an exit code: 0 on
 * success, 1 when an expected library or format error is caught, and 2 for an unknown format or
 * bad usage. "pacs" encodes a card number, with an optional facility code, in one of four
 * credential formats and decodes it back through Show. "hid" prints HID arrivals and removals for
 * a number of seconds. "update" sends one or two files to a named reader and prints phase and
 * progress events until the action ends. Any argument list that matches none of these falls
 * through to the usage text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core;
using QuaroFen.Tortenix.Workbench.Core.Pacs;
using QuaroFen.Tortenix.Workbench.Core.Pacs.Formats;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update;

// Uses the library's public surface only.
//   pacs <H10301|H10302|C1000-35|C1000-48> <card number> [facility code]
//   hid <seconds>
//   update <reader serial number or name> <firmware|configuration|custom> <file> [--cancel-after <ms>]
//   update <reader serial number or name> se <firmware file> <assemblies file>
if (args.Length >= 3 && args[0] == "pacs")
{
    try
    {
        ulong card = ulong.Parse(args[2]);
        // The facility code is optional and defaults to 0; the H10302 case never reads it.
        ulong facility = args.Length > 3 ? ulong.Parse(args[3]) : 0;
        switch (args[1])
        {
            case "H10301":
                // checked makes each narrowing cast throw OverflowException instead of dropping
                // high bits. Facility 12 with card 345 gives (12, 345), while facility 300 does
                // not fit a byte and ends with exit code 1.
                Show(new H10301Serializer(), checked(((byte)facility, (ushort)card)), v => $"facility code {v.Item1}, card number {v.Item2}");
                break;
            case "H10302":
                Show(new H10302Serializer(), card, v => $"card number {v}");
                break;
            case "C1000-35":
                Show(new Corporate1000_35BitsSerializer(), checked(((ushort)facility, (uint)card)), v => $"facility code {v.Item1}, card number {v.Item2}");
                break;
            case "C1000-48":
                Show(new Corporate1000_48BitsSerializer(), checked(((uint)facility, (uint)card)), v => $"facility code {v.Item1}, card number {v.Item2}");
                break;
            default:
                Console.Error.WriteLine($"Unknown format {args[1]}");
                return 2;
        }
    }
    catch (Exception e) when (e is InvalidOperationException || e is PacsFormatException || e is OverflowException)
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
    // The thread only sleeps while the core reports changes through the handler above, and
    // fractional seconds such as 2.5 are accepted.
    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[1])));
    core.StopHidTracking();
    Console.WriteLine("Tracking stopped");
    return 0;
}

if (args.Length >= 4 && args[0] == "update")
{
    using var core = new WorkbenchCore();
    // Every argument after the update type, up to the first one starting with "--", is opened as a
    // file, so the milliseconds after --cancel-after are never opened; "se" reads two files and
    // the other types read one.
    var files = args.Skip(3).TakeWhile(a => !a.StartsWith("--")).Select(File.OpenRead).ToArray();
    // -1 means no cancellation; otherwise the value is the argument that follows --cancel-after.
    var cancelAfter = Array.IndexOf(args, "--cancel-after") is var at and >= 0 ? int.Parse(args[at + 1]) : -1;
    try
    {
        var updates = core.ReaderUpdateService;
        IActionProgressController action = args[2] switch
        {
            "firmware" => updates.CreateUpdateFirmwareAction(args[1], files[0]),
            "configuration" => updates.CreateUpdateConfigurationAction(args[1], files[0]),
            "custom" => updates.CreateUpdateCustomConfigurationAction(args[1], files[0]),
            "se" => updates.CreateUpdateSeProcessorAction(args[1], files[0], files[1]),
            _ => throw new ArgumentException($"Unknown update {args[2]}")
        };
        // Starts at -1, below any percentage, so the first progress event always prints.
        var lastTotal = -1;
        action.PhaseStarted += (_, phase) => Console.WriteLine($"phase {phase}");
        action.TotalProgressChanged += (_, total) =>
        {
            // Exchange stores the new percentage and returns the old one in a single atomic step,
            // so a line is printed only when the percentage changes: reports at 10, 10 and 11
            // percent print two lines.
            if (total.PercentageCompletion != Interlocked.Exchange(ref lastTotal, total.PercentageCompletion))
            {
                Console.WriteLine($"total {total.Value} of {total.Total}");
            }
        };
        action.Start();
        if (cancelAfter >= 0)
        {
            Thread.Sleep(cancelAfter);
            Console.WriteLine("cancelling");
            action.Cancel();
        }

        // Wait runs whether or not Cancel was called, so the end of the action is awaited in both
        // cases.
        action.Wait();
        Console.WriteLine("update succeeded");
        return 0;
    }
    catch (Exception e) when (e is PcScException || e is DllNotFoundException)
    {
        // A DllNotFoundException means the native PC/SC library could not be loaded, and it is
        // reported the same way as a PC/SC error code.
        Console.WriteLine($"PC/SC service unavailable: {e.Message}");
        return 1;
    }
    catch (ReaderUpdateException e)
    {
        // Appends the inner exception's message in parentheses when one is present.
        Console.WriteLine($"update failed: {e.Message}{(e.InnerException != null ? $" ({e.InnerException.Message})" : "")}");
        return 1;
    }
}

Console.Error.WriteLine("usage: pacs <H10301|H10302|C1000-35|C1000-48> <card number> [facility code]");
Console.Error.WriteLine("       hid <seconds>");
Console.Error.WriteLine("       update <reader serial number or name> <firmware|configuration|custom> <file> [--cancel-after <ms>]");
Console.Error.WriteLine("       update <reader serial number or name> se <firmware file> <assemblies file>");
return 2;

// Round-trips a value: the bytes from Serialize are printed as uppercase hex and then fed back to
// Deserialize, so the decoded line shows what the format kept.
static void Show<T>(IPacsSerializer<T, byte[]> serializer, T value, Func<T, string> describe)
{
    byte[] stream = serializer.Serialize(value);
    Console.WriteLine($"encoded: {Convert.ToHexString(stream)}");
    Console.WriteLine($"decoded: {describe(serializer.Deserialize(stream))}");
}
