/*
 * Binds the PC/SC smart-card API on macOS by importing its entry points from the system PCSC
 * framework and exposing them through the three connector interfaces. Except for GetStatusChange,
 * each public method passes its arguments straight to the matching native function and casts the
 * integer result to PcScError, so callers check return codes rather than catching exceptions.
 * Context calls take a raw IntPtr while most later calls take a SafeHandle, so a caller
 * establishes a context, wraps it, then lists readers, waits for status changes, connects,
 * exchanges data, and releases the context last. Text crosses the boundary as single-byte ANSI
 * strings and ASCII bytes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Interop
{
	/// <summary>
	/// Holds no state: every member is a constant, a static import or a forwarding method, so one
	/// instance can serve any number of contexts.
	/// </summary>
	internal sealed class PcScOsX : IPcScApi, IPcScResourceManagerApi, IPcScConnectionApi
	{
		/// <summary>
		/// Absolute path DllImport loads from, so these bindings resolve only where this framework
		/// binary exists.
		/// </summary>
		private const string OsXPcScLibrary = "/System/Library/Frameworks/PCSC.framework/Versions/Current/PCSC";
		/// <summary>
		/// Applied to every import below, so string parameters are marshalled as single-byte
		/// characters.
		/// </summary>
		private const CharSet CharacterSet = CharSet.Ansi;


		#region DllImports
		[DllImport(OsXPcScLibrary, EntryPoint = "SCardEstablishContext", CharSet = CharacterSet)]
		private static extern int SCardEstablishContext_OsX(
			[In] uint scope,
			[Optional, In] IntPtr reserved1,
			[Optional, In] IntPtr reserved2,
			out IntPtr contextHandle);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardIsValidContext", CharSet = CharacterSet)]
		private static extern int SCardIsValidContext_OsX([In] IntPtr contextHandle);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardReleaseContext", CharSet = CharacterSet)]
		private static extern int SCardReleaseContext_OsX([In] IntPtr contextHandle);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardFreeMemory", CharSet = CharacterSet)]
		private static extern int SCardFreeMemory_OsX(
			[In] SafeHandle contextHandle,
			[In] IntPtr memoryHandle);

		/// <summary>
		/// readersCharacterLength goes in as the capacity of readers and comes back as the length
		/// the library wrote or needs, so callers size the buffer from it.
		/// </summary>
		[DllImport(OsXPcScLibrary, EntryPoint = "SCardListReaders", CharSet = CharacterSet)]
		private static extern int SCardListReaders_OsX(
			[In] SafeHandle contextHandle,
			[Optional, In, MarshalAs(UnmanagedType.LPStr)] string? groups,
			[Out] byte[] readers,
			[In, Out] ref uint readersCharacterLength
		);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardCancel", CharSet = CharacterSet)]
		private static extern int SCardCancel_OsX([In] SafeHandle contextHandle);

		/// <summary>
		/// SizeParamIndex 3 points at size, so the marshaller copies exactly that many structs in
		/// and back out.
		/// </summary>
		[DllImport(OsXPcScLibrary, EntryPoint = "SCardGetStatusChange", CharSet = CharacterSet)]
		private static extern int SCardGetStatusChange_OsX(
			[In] SafeHandle contextHandle,
			[In] uint timeout,
			[In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] OsxReaderStateStruct[] readerStates,
			[In] uint size);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardConnect", CharSet = CharacterSet)]
		private static extern int SCardConnect_OsX(
			[In] SafeHandle contextHandle,
			[In, MarshalAs(UnmanagedType.LPStr)] string readerName,
			[In] uint accessMode,
			[In] uint preferredProtocols,
			out IntPtr cardHandle,
			out uint activeProtocol);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardReconnect", CharSet = CharacterSet)]
		private static extern int SCardReconnect_OsX(
			[In] SafeHandle cardHandle,
			[In] uint accessMode,
			[In] uint preferredProtocols,
			[In] uint cardAction,
			out uint activeProtocol);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardDisconnect", CharSet = CharacterSet)]
		private static extern int SCardDisconnect_OsX(
			[In] IntPtr cardHandle,
			[In] uint cardAction);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardStatus", CharSet = CharacterSet)]
		private static extern int SCardStatus_OsX(
			[In] SafeHandle cardHandle,
			[Out] byte[] readerNamesBuffer,
			[In, Out] ref uint readerNamesBufferLength,
			out uint cardState,
			out uint protocolId,
			[Out] byte[] answerToResetBuffer,
			[In, Out] ref uint answerToResetBufferLength);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardControl", CharSet = CharacterSet)]
		private static extern int SCardControl_OsX(
			[In] SafeHandle cardHandle,
			[In] uint controlCode,
			[In] byte[] sendBuffer,
			[In] uint sendBufferLength,
			[Out] byte[] responseBuffer,
			[In] uint responseBufferLength,
			out uint responseLength);

		/// <summary>
		/// sendPci and recvPci are raw pointers; recvPci is optional and may be IntPtr.Zero when no
		/// receive header is wanted.
		/// </summary>
		[DllImport(OsXPcScLibrary, EntryPoint = "SCardTransmit", CharSet = CharacterSet)]
		private static extern int SCardTransmit_OsX(
			[In] SafeHandle cardHandle,
			[In] IntPtr sendPci,
			[In] byte[] sendBuffer,
			[In] uint sendBufferLength,
			[Out, Optional, In] IntPtr recvPci,
			[Out] byte[] recvBuffer,
			[In, Out] ref uint recvBufferLength);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardGetAttrib", CharSet = CharacterSet)]
		private static extern int SCardGetAttrib_OsX(
			[In] SafeHandle cardHandle,
			[In] uint attributeId,
			[Out] byte[] responseBuffer,
			[In, Out] ref uint length);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardSetAttrib", CharSet = CharacterSet)]
		private static extern int SCardSetAttrib_OsX(
			[In] SafeHandle cardHandle,
			[In] uint attributeId,
			[In] byte[] sendBuffer,
			[In] uint sendBufferLength);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardBeginTransaction", CharSet = CharacterSet)]
		private static extern int SCardBeginTransaction_OsX(
			[In] SafeHandle cardHandle);

		[DllImport(OsXPcScLibrary, EntryPoint = "SCardEndTransaction", CharSet = CharacterSet)]
		private static extern int SCardEndTransaction_OsX(
			[In] SafeHandle cardHandle,
			[In] uint cardAction);
		#endregion

		/// <summary>
		/// ASCII matches the ANSI charset of the imports; decoding a non-ASCII byte with it yields
		/// '?'.
		/// </summary>
		public Encoding TextEncoding => Encoding.ASCII;


		/// <summary>
		/// API wrappers
		/// </summary>
		#region Establish/Release Context

		public PcScError EstablishContext(uint contextScope, out IntPtr contextHandle)
		{
			// Both reserved pointers must be passed as zero; the handle is only meaningful when
			// the result is success.
			return (PcScError)SCardEstablishContext_OsX(
				contextScope,
				IntPtr.Zero,
				IntPtr.Zero,
				out contextHandle
			);
		}

		public PcScError ReleaseContext(IntPtr contextHandle)
		{
			// Takes the raw handle rather than a SafeHandle, so callers pass the handle value
			// itself.
			return (PcScError)SCardReleaseContext_OsX(contextHandle);
		}

		public PcScError IsValidContext(IntPtr contextHandle)
		{
			return (PcScError)SCardIsValidContext_OsX(contextHandle);
		}

		public PcScError FreeMemory(SafeHandle contextHandle, IntPtr memoryHandle)
		{
			return (PcScError)SCardFreeMemory_OsX(contextHandle, memoryHandle);
		}

		#endregion

		#region List Readers

		public PcScError ListReaders(SafeHandle contextHandle, byte[] buffer, ref uint bufferSize)
		{
			// Passing null for groups asks PC/SC for readers in all groups; bufferSize follows the
			// in/out rule of the import.
			return (PcScError)SCardListReaders_OsX(
				contextHandle,
				null,
				buffer,
				ref bufferSize
			);
		}

		#endregion

		#region Track Reader Status

		public PcScError Cancel(SafeHandle contextHandle)
		{
			return (PcScError)SCardCancel_OsX(contextHandle);
		}

		/// <summary>
		/// The caller's list is replaced by a new one rather than updated in place, so references
		/// held to the old list keep stale states.
		/// </summary>
		public PcScError GetStatusChange(SafeHandle contextHandle, uint timeout,
			ref List<CommonReaderState> readerStates)
		{
			// map to native type
			var rs = readerStates.Select(s => (OsxReaderStateStruct) s).ToArray();

			// The states are mapped back even when the call fails or times out, so the caller
			// always gets a list of the same length and order; an empty list sends a zero-length
			// array with size 0.
			var retVal = (PcScError)SCardGetStatusChange_OsX(contextHandle, timeout, rs, (uint)rs.Length);

			// map to generic state
			readerStates = rs.Select(s => (CommonReaderState) s).ToList();

			return retVal;
		}

		#endregion

		#region Connect/Disconnect

		/// <summary>
		/// cardHandle and activeProtocol are only meaningful on success; the returned handle is a
		/// raw IntPtr for the caller to wrap.
		/// </summary>
		public PcScError Connect(SafeHandle contextHandle, string readerName,
			uint accessMode, uint preferredProtocol, out IntPtr cardHandle, out uint activeProtocol)
		{
			return (PcScError)SCardConnect_OsX(
				contextHandle,
				readerName,
				accessMode,
				preferredProtocol,
				out cardHandle,
				out activeProtocol
			);
		}

		/// <summary>
		/// cardAction tells the library what to do to the card, such as reset, before the session
		/// is reopened.
		/// </summary>
		public PcScError Reconnect(SafeHandle cardHandle, uint accessMode, uint preferredProtocol, uint cardAction,
			out uint activeProtocol)
		{
			return (PcScError)SCardReconnect_OsX(
				cardHandle,
				accessMode,
				preferredProtocol,
				cardAction,
				out activeProtocol
			);
		}

		/// <summary>
		/// Unlike the other card calls this takes a raw IntPtr, matching the handle Connect returns
		/// before it is wrapped.
		/// </summary>
		public PcScError Disconnect(IntPtr cardHandle, uint cardAction)
		{
			return (PcScError)SCardDisconnect_OsX(
				cardHandle,
				cardAction
			);
		}

		#endregion

		#region Card/Transaction Status

		/// <summary>
		/// Both buffer lengths are in/out: each goes in as the buffer's capacity and comes back as
		/// the byte count written or needed.
		/// </summary>
		public PcScError Status(SafeHandle cardHandle, byte[] readerNamesBuffer, ref uint bufferLength, out uint cardState,
			out uint protocolId, byte[] atrBuffer, ref uint atrBufferLength)
		{
			return (PcScError)SCardStatus_OsX(
				cardHandle,
				readerNamesBuffer,
				ref bufferLength,
				out cardState,
				out protocolId,
				atrBuffer,
				ref atrBufferLength
			);
		}

		#endregion

		#region Data Exchange (Control/Transmit)

		/// <summary>
		/// responseBufferLength is input only; the actual byte count comes back separately in
		/// responseLength.
		/// </summary>
		public PcScError Control(SafeHandle cardHandle, uint controlCode, byte[] sendBuffer, uint sendBufferLength,
			byte[] responseBuffer, uint responseBufferLength, out uint responseLength)
		{
			return (PcScError)SCardControl_OsX(
				cardHandle,
				controlCode,
				sendBuffer,
				sendBufferLength,
				responseBuffer,
				responseBufferLength,
				out responseLength
			);
		}

		/// <summary>
		/// recvBufferLength goes in as the capacity of recvBuffer and returns the number of
		/// response bytes, so a caller trims recvBuffer to that count.
		/// </summary>
		public PcScError Transmit(SafeHandle cardHandle, IntPtr sendPci, byte[] sendBuffer, uint sendBufferLength,
			IntPtr recvPci, byte[] recvBuffer, ref uint recvBufferLength)
		{
			return (PcScError)SCardTransmit_OsX(
				cardHandle,
				sendPci,
				sendBuffer,
				sendBufferLength,
				recvPci,
				recvBuffer,
				ref recvBufferLength
			);
		}

		#endregion

		#region Get/Set Attributes

		/// <summary>
		/// length carries the buffer capacity in and the attribute's byte count out.
		/// </summary>
		public PcScError GetAttribute(SafeHandle cardHandle, uint attributeId, byte[] responseBuffer, ref uint length)
		{
			return (PcScError)SCardGetAttrib_OsX(
				cardHandle,
				attributeId,
				responseBuffer,
				ref length
			);
		}

		public PcScError SetAttribute(SafeHandle cardHandle, uint attributeId, byte[] sendBuffer, uint sendBufferLength)
		{
			return (PcScError)SCardSetAttrib_OsX(
				cardHandle,
				attributeId,
				sendBuffer,
				sendBufferLength
			);
		}

		#endregion

		#region Begin/End Transaction

		/// <summary>
		/// Each successful BeginTransaction should be paired with EndTransaction on the same card
		/// handle.
		/// </summary>
		public PcScError BeginTransaction(SafeHandle cardHandle)
		{
			return (PcScError)SCardBeginTransaction_OsX(cardHandle);
		}

		/// <summary>
		/// cardAction chooses what happens to the card as the transaction ends.
		/// </summary>
		public PcScError EndTransaction(SafeHandle cardHandle, uint cardAction)
		{
			return (PcScError)SCardEndTransaction_OsX(cardHandle, cardAction);
		}

		#endregion
	}
}
