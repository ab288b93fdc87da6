/*
 * Shared setup for the test assembly: the reader names and lines of the readers file, a module
 * initializer that prepares the folders before any PC/SC call, WriteReaders to change the reader
 * set, and factories for a context and a CommunicationProvider. Test parallelization is turned off
 * because every test shares the one readers file and output folder.
 */
using System;
using System.IO;
using System.Linq;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.ResourceManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    /// <summary>
    /// The readers of the stand-in PC/SC service (stubs/pcsclite), written to the file that the
    /// test command names before any PC/SC call, and the folder where the devices write.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// Each name must match the first field of its line in Readers.
        /// </summary>
        public const string Apollo5127 = "QuaroFen TORTENIX 5127 Mini 0";
        public const string Apollo5127ForSe = "QuaroFen TORTENIX 5127 Mini 1";
        public const string ApolloGeneric = "QuaroFen TORTENIX Apollo Reader 0";
        public const string Aviator5022 = "QuaroFen TORTENIX 5022 Reader 0";
        public const string Aviator3x21 = "QuaroFen TORTENIX 3x21 Reader 0";
        /// <summary>
        /// It shares the 3x21 name stem with Aviator3x21, but its serial and product fields differ.
        /// </summary>
        public const string Aviator3121 = "QuaroFen TORTENIX 3x21 Reader 1";
        public const string FujitsuD323 = "Fujitsu D323 Smartcard Reader 0";
        public const string GenericSc = "QuaroFen Generic USB Smart Card Reader 0";
        public const string UnknownVendor = "ACME Contact Reader 0";
        public const string WithCard = "QuaroFen TORTENIX Aviator Reader 0";
        /// <summary>
        /// Only the WithCard line carries this ATR.
        /// </summary>
        public const string CardAtr = "3B8F8001804F0CA000000306030001000000006A";

        /// <summary>
        /// Taken from the environment; if the variable is unset this is null, and OutFile would
        /// then throw from Path.Combine.
        /// </summary>
        public static readonly string OutFolder = Environment.GetEnvironmentVariable("PCSC_STANDIN_OUT");

        /// <summary>
        /// Runs when the test assembly loads, before any test reaches PC/SC.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            // The folder of the readers file is created so that WriteAllLines can create the file.
            var readers = Environment.GetEnvironmentVariable("PCSC_STANDIN_READERS");
            Directory.CreateDirectory(Path.GetDirectoryName(readers));
            // The output folder from an earlier run is deleted recursively, so the files tests
            // read come only from this run.
            if (Directory.Exists(OutFolder))
            {
                Directory.Delete(OutFolder, true);
            }

            WriteReaders();
        }

        /// <summary>
        /// Fields are name, vendor, platform, serial, product and ATR, separated by |; an empty ATR
        /// field means no card.
        /// </summary>
        private static readonly string[] Readers =
        {
            $"{Apollo5127}|HID|APOLLO|SN5127|TORTENIX 5127 Mini|",
            $"{Apollo5127ForSe}|HID|APOLLO|SN5127SE|TORTENIX 5127 Mini|",
            $"{ApolloGeneric}|HID|APOLLO|SNAPOLLO|TORTENIX Apollo Reader|",
            $"{Aviator5022}|HID|AVIATOR|SN5022|TORTENIX 5022|",
            $"{Aviator3x21}|HID|AVIATOR|SN3021|TORTENIX 3021|",
            $"{Aviator3121}|HID|AVIATOR|SN3121|TORTENIX 3121|",
            $"{FujitsuD323}|FUJITSU|AVIATOR|SND323|D323|",
            $"{GenericSc}|HID|AVIATOR|SNGEN|Generic USB Smart Card Reader|",
            $"{UnknownVendor}|ACME|AVIATOR|SNACME|ACME|",
            $"{WithCard}|HID|AVIATOR|SNAVIATOR|TORTENIX Aviator Reader|{CardAtr}",
        };

        /// <summary>
        /// The stand-in sees readers arrive and leave when its file changes.
        /// </summary>
        public static void WriteReaders(params string[] more)
        {
            // The whole file is rewritten on each call, base readers first; calling it with no
            // arguments removes any extra readers.
            File.WriteAllLines(Environment.GetEnvironmentVariable("PCSC_STANDIN_READERS"), Readers.Concat(more));
        }

        /// <summary>
        /// Each call builds a new factory, so the contexts created from it are independent.
        /// </summary>
        public static SmartCardResourceManagerContextFactory ContextFactory() => new SmartCardResourceManagerContextFactory(new PcScApiFactory());

        /// <summary>
        /// The provider as the library's entry creates it.
        /// </summary>
        public static CommunicationProvider Provider() => new CommunicationProvider(ContextFactory(), new DiagnosticLogger());

        public static string OutFile(string name) => Path.Combine(OutFolder, name);
    }
}
