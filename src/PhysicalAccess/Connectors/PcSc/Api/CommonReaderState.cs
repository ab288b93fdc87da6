using System;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <summary>
    /// Platform-neutral form of a PC/SC reader state entry, as SCardGetStatusChange reads and
    /// writes it. The high word of the states carries the reader's event counter.
    /// </summary>
    internal class CommonReaderState
    {
        public const uint StateUnaware = 0x0;
        public const uint StateIgnore = 0x1;
        public const uint StateChanged = 0x2;
        public const uint StateUnknown = 0x4;
        public const uint StateUnavailable = 0x8;
        public const uint StateEmpty = 0x10;
        public const uint StatePresent = 0x20;

        /// <summary>
        /// The pseudo reader whose state changes when readers arrive or leave.
        /// </summary>
        public const string PnPNotification = @"\\?PnP?\Notification";

        public string ReaderName { get; set; }

        public IntPtr UserData { get; set; }

        public uint CurrentState { get; set; }

        public uint EventState { get; set; }

        public byte[] Atr { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// The ATR in a native buffer of <paramref name="size"/> bytes, cut to fit.
        /// </summary>
        public byte[] AtrBuffer(int size)
        {
            var buffer = new byte[size];
            Array.Copy(Atr ?? Array.Empty<byte>(), buffer, AtrLength(size));
            return buffer;
        }

        public int AtrLength(int size) => Math.Min(Atr?.Length ?? 0, size);

        /// <summary>
        /// The ATR a native buffer holds; the length the service reports is clamped to the buffer.
        /// </summary>
        public static byte[] AtrFrom(byte[] buffer, ulong length)
        {
            return buffer == null ? Array.Empty<byte>() : buffer[..(int)Math.Min(length, (ulong)buffer.Length)];
        }
    }
}
