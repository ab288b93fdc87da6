/*
 * Wraps one connection to the card in a named reader. The constructor connects through the given
 * context, the methods exchange APDUs, control codes and attributes, and SafeHandle disposal
 * disconnects. AccessMode and ActiveProtocol are updated after every successful Connect or
 * Reconnect. Transmit builds its protocol header from ActiveProtocol, so a reconnect that changes
 * the protocol applies to the next command. Atr and State are not cached; each read makes a fresh
 * status call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.SmartCardConnection
{
    /// <summary>
    /// A SCARDHANDLE; disposing it disconnects with <see cref="CardActionOnDispose"/>. Every
    /// failing return code of a call becomes a <see cref="PcScException"/>.
    /// </summary>
    internal sealed class SmartCardConnectionHandle : SafeHandle, ISmartCardConnection
    {
        /// <summary>
        /// Each Transmit or Control receives into a new 65536-byte buffer, which is trimmed to the
        /// returned length.
        /// </summary>
        private const int ResponseBufferSize = 0x10000;
        private const int AtrBufferSize = 36;

        private readonly IPcScApi _api;

        public SmartCardConnectionHandle(SafeHandle context, IPcScApi api, string readerName, AccessMode accessMode, ProtocolId protocol)
            : base(IntPtr.Zero, true)
        {
            _api = api;
            // On failure the constructor throws before SetHandle, leaving IsInvalid true so no
            // Disconnect is attempted.
            PcScApiHelper.ThrowOnError(_api.Connect(context, readerName, (uint)accessMode, (uint)protocol, out var cardHandle, out var activeProtocol));
            SetHandle(cardHandle);
            AccessMode = accessMode;
            ActiveProtocol = (ProtocolId)activeProtocol;
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        public AccessMode AccessMode { get; private set; }

        public ProtocolId ActiveProtocol { get; private set; }

        /// <summary>
        /// Read by ReleaseHandle, so it must be set before the handle is disposed; the default
        /// leaves the card as it is.
        /// </summary>
        public CardAction CardActionOnDispose { private get; set; } = CardAction.Leave;

        /// <summary>
        /// SCARD_CTL_CODE(3500): a device control code on Windows, an offset from 0x42000000 elsewhere.
        /// </summary>
        public static uint EscapeControlCode => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? (0x31u << 16) | (3500u << 2)
            : 0x42000000u + 3500u;

        public byte[] Atr => Status().Atr;

        public uint State => Status().State;

        public void Reconnect(CardAction cardAction, AccessMode accessMode, ProtocolId protocol)
        {
            PcScApiHelper.ThrowOnError(_api.Reconnect(this, (uint)accessMode, (uint)protocol, (uint)cardAction, out var activeProtocol));
            AccessMode = accessMode;
            ActiveProtocol = (ProtocolId)activeProtocol;
        }

        public byte[] Transmit(byte[] command)
        {
            var response = new byte[ResponseBufferSize];
            var responseLength = (uint)response.Length;
            // The header is freed in the finally block even when ThrowOnError throws.
            var sendPci = AllocateProtocolControlInformation(ActiveProtocol);
            try
            {
                PcScApiHelper.ThrowOnError(_api.Transmit(this, sendPci, command, (uint)command.Length, IntPtr.Zero, response, ref responseLength));
            }
            finally
            {
                Marshal.FreeHGlobal(sendPci);
            }

            // responseLength went in as 65536 and came back as the number of bytes received, for
            // example 2 for a bare status word, so only that prefix is returned.
            return response.Take((int)responseLength).ToArray();
        }

        /// <summary>
        /// On Windows the code is 0x310000 + 3500 × 4 = 0x3136B0; elsewhere it is 0x42000000 + 3500
        /// = 0x42000DAC.
        /// </summary>
        public byte[] SendEscapeCommand(byte[] command) => Control(EscapeControlCode, command);

        public byte[] Control(uint controlCode, byte[] command)
        {
            var response = new byte[ResponseBufferSize];
            PcScApiHelper.ThrowOnError(_api.Control(this, controlCode, command, (uint)command.Length, response, (uint)response.Length, out var responseLength));
            return response.Take((int)responseLength).ToArray();
        }

        public byte[] GetAttribute(SmartCardAttributeId attributeId)
        {
            uint length = 0;
            // Two-call pattern: a null buffer reports the attribute's size, then a buffer of that
            // size is filled. The second call may report fewer bytes, which is why the result is
            // trimmed.
            PcScApiHelper.ThrowOnError(_api.GetAttribute(this, (uint)attributeId, null, ref length));
            var buffer = new byte[length];
            PcScApiHelper.ThrowOnError(_api.GetAttribute(this, (uint)attributeId, buffer, ref length));
            return buffer.Take((int)length).ToArray();
        }

        public void SetAttribute(SmartCardAttributeId attributeId, IEnumerable<byte> value)
        {
            var buffer = value.ToArray();
            PcScApiHelper.ThrowOnError(_api.SetAttribute(this, (uint)attributeId, buffer, (uint)buffer.Length));
        }

        protected override bool ReleaseHandle()
        {
            return _api.Disconnect(handle, (uint)CardActionOnDispose) == PcScError.ScardSSuccess;
        }

        private (uint State, byte[] Atr) Status()
        {
            // The call requires the reader-name buffer and the protocol, but both are discarded;
            // only the state word and the ATR, trimmed to at most 36 bytes, are kept.
            var names = new byte[1024];
            var namesLength = (uint)names.Length;
            var atr = new byte[AtrBufferSize];
            var atrLength = (uint)atr.Length;
            PcScApiHelper.ThrowOnError(_api.Status(this, names, ref namesLength, out var state, out _, atr, ref atrLength));
            return (state, atr.Take((int)atrLength).ToArray());
        }

        /// <summary>
        /// An SCARD_IO_REQUEST for the protocol: its two fields are C longs with pcsc-lite on
        /// Linux and 32-bit values elsewhere.
        /// </summary>
        private static IntPtr AllocateProtocolControlInformation(ProtocolId protocol)
        {
            // pcsc-lite on Linux uses C long fields, which are 8 bytes on 64-bit and 4 on 32-bit,
            // so 32-bit Linux takes the 4-byte branch below.
            var fieldSize = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? IntPtr.Size : sizeof(uint);
            var pci = Marshal.AllocHGlobal(2 * fieldSize);
            if (fieldSize == sizeof(uint))
            {
                Marshal.WriteInt32(pci, (int)protocol);
                // The second field is the header's own length. With 4-byte fields the block is 8
                // bytes: the protocol at offset 0 and 8 at offset 4.
                Marshal.WriteInt32(pci, fieldSize, 2 * fieldSize);
            }
            else
            {
                Marshal.WriteIntPtr(pci, (IntPtr)(long)protocol);
                // With 8-byte fields the block is 16 bytes: the protocol at offset 0 and 16 at
                // offset 8.
                Marshal.WriteIntPtr(pci, fieldSize, 2 * fieldSize);
            }

            return pci;
        }
    }
}
