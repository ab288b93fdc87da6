/*
 * Binds the Windows PC/SC functions in winscard.dll to the program's PC/SC interfaces. Callers
 * above it work with PcScError codes, SafeHandle contexts, card handles and the shared
 * CommonReaderState type instead of native structures. Each public method passes its arguments
 * unchanged to one import and casts the native LONG result to PcScError. Nothing is checked or
 * thrown here, so callers must test every returned code. The only conversion work is in
 * GetStatusChange, which maps reader states to the native layout before the call and back after
 * it. Strings go through the ANSI exports, which matches the ASCII TextEncoding used to decode
 * reader-name buffers.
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
	/// winscard.dll on Windows: DWORD is 32-bit, LONG is 32-bit and SCARDCONTEXT/SCARDHANDLE are
	/// ULONG_PTR. The calls taking or returning strings are bound to their ANSI (A) exports.
	/// </summary>
	internal sealed class PcScWinSCard : IPcScApi, IPcScResourceManagerApi, IPcScConnectionApi
	{
		private const string WinSCardLibrary = "winscard.dll";
		private const CharSet CharacterSet = CharSet.Ansi;
		/// <summary>
		/// Matches the rgbAtr length of SCARD_READERSTATEA on Windows. The SizeConst below and the
		/// AtrLength/AtrBuffer calls both use it, so the managed array and the native field agree.
		/// </summary>
		private const int MaxAtrSize = 36;

		/// <summary>
		/// SCARD_READERSTATEA, naturally aligned, with the 36-byte ATR buffer of winscard.h. The
		/// reader name is a marshalled string, so the marshaller keeps it alive for the call and
		/// frees it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharacterSet)]
		private struct ReaderState
		{
			/// <summary>
			/// Marshalled as a pointer to a null-terminated ANSI string, which gives the native
			/// struct its pointer-sized first field.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			public string szReader;
			public IntPtr pvUserData;
			public uint dwCurrentState;
			public uint dwEventState;
			public uint cbAtr;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAtrSize)]
			public byte[] rgbAtr;

			/// <summary>
			/// Builds the native form of a state; the ATR length and buffer are both requested with
			/// MaxAtrSize so rgbAtr fits its fixed-size native field.
			/// </summary>
			public static explicit operator ReaderState(CommonReaderState state)
			{
				return new ReaderState
				{
					szReader = state.ReaderName,
					pvUserData = state.UserData,
					dwCurrentState = state.CurrentState,
					dwEventState = state.EventState,
					cbAtr = (uint)state.AtrLength(MaxAtrSize),
					rgbAtr = state.AtrBuffer(MaxAtrSize)
				};
			}

			/// <summary>
			/// Reads a state back after the call; AtrFrom receives the whole 36-byte array together
			/// with cbAtr, the count of ATR bytes the service reported.
			/// </summary>
			public static explicit operator CommonReaderState(ReaderState state)
			{
				return new CommonReaderState
				{
					ReaderName = state.szReader,
					UserData = state.pvUserData,
					CurrentState = state.dwCurrentState,
					EventState = state.dwEventState,
					Atr = CommonReaderState.AtrFrom(state.rgbAtr, state.cbAtr)
				};
			}
		}


		#region DllImports
		/// <summary>
		/// ExactSpelling stops the marshaller from probing for A or W suffixed names, which is why
		/// the string-taking imports name their A exports explicitly. Both reserved pointers must
		/// be zero.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardEstablishContext", ExactSpelling = true)]
		private static extern int SCardEstablishContext_Win(
			[In] uint scope,
			[Optional, In] IntPtr reserved1,
			[Optional, In] IntPtr reserved2,
			out IntPtr contextHandle);

		[DllImport(WinSCardLibrary, EntryPoint = "SCardIsValidContext", ExactSpelling = true)]
		private static extern int SCardIsValidContext_Win([In] IntPtr contextHandle);

		/// <summary>
		/// Takes a raw IntPtr rather than a SafeHandle because it is called from
		/// SafeHandle.ReleaseHandle, where the owning handle is already being released and cannot
		/// be passed back in.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardReleaseContext", ExactSpelling = true)]
		private static extern int SCardReleaseContext_Win([In] IntPtr contextHandle);

		/// <summary>
		/// SafeHandle parameters make the marshaller hold a reference on the handle for the
		/// duration of the call, so a concurrent Dispose cannot release it mid-call.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardFreeMemory", ExactSpelling = true)]
		private static extern int SCardFreeMemory_Win(
			[In] SafeHandle contextHandle,
			[In] IntPtr memoryHandle);

		/// <summary>
		/// readersCharacterLength counts characters, which for this ANSI export equals bytes. A
		/// null readers buffer asks only for the required length, the first step of the two-call
		/// pattern in SmartCardResourceManagerContext.ListReaders.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardListReadersA", CharSet = CharacterSet, ExactSpelling = true)]
		private static extern int SCardListReaders_Win(
			[In] SafeHandle contextHandle,
			[Optional, In, MarshalAs(UnmanagedType.LPStr)] string? groups,
			[Out] byte[] readers,
			[In, Out] ref uint readersCharacterLength);

		/// <summary>
		/// Wakes a GetStatusChange blocked on the same context.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardCancel", ExactSpelling = true)]
		private static extern int SCardCancel_Win([In] SafeHandle contextHandle);

		/// <summary>
		/// SizeParamIndex = 3 ties the marshalled array length to the size argument.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardGetStatusChangeA", CharSet = CharacterSet, ExactSpelling = true)]
		private static extern int SCardGetStatusChange_Win(
			[In] SafeHandle contextHandle,
			[In] uint timeout,
			[In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] ReaderState[] readerStates,
			[In] uint size);

		[DllImport(WinSCardLibrary, EntryPoint = "SCardConnectA", CharSet = CharacterSet, ExactSpelling = true)]
		private static extern int SCardConnect_Win(
			[In] SafeHandle contextHandle,
			[In, MarshalAs(UnmanagedType.LPStr)] string readerName,
			[In] uint accessMode,
			[In] uint preferredProtocols,
			out IntPtr cardHandle,
			out uint activeProtocol);

		[DllImport(WinSCardLibrary, EntryPoint = "SCardReconnect", ExactSpelling = true)]
		private static extern int SCardReconnect_Win(
			[In] SafeHandle cardHandle,
			[In] uint accessMode,
			[In] uint preferredProtocols,
			[In] uint cardAction,
			out uint activeProtocol);

		/// <summary>
		/// Takes an IntPtr for the same reason as SCardReleaseContext:
		/// SmartCardConnectionHandle.ReleaseHandle passes its raw handle.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardDisconnect", ExactSpelling = true)]
		private static extern int SCardDisconnect_Win(
			[In] IntPtr cardHandle,
			[In] uint cardAction);

		/// <summary>
		/// Both length arguments go in as buffer capacities and come back as the counts written.
		/// The reader-name length is in characters, which equals bytes for this ANSI export.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardStatusA", CharSet = CharacterSet, ExactSpelling = true)]
		private static extern int SCardStatus_Win(
			[In] SafeHandle cardHandle,
			[Out] byte[] readerNamesBuffer,
			[In, Out] ref uint readerNamesBufferLength,
			out uint cardState,
			out uint protocolId,
			[Out] byte[] answerToResetBuffer,
			[In, Out] ref uint answerToResetBufferLength);

		/// <summary>
		/// Windows control codes are SCARD_CTL_CODE(n) = 0x310000 + 4n, unlike pcsc-lite's
		/// 0x42000000 + n; the code is passed through as the caller gives it.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardControl", ExactSpelling = true)]
		private static extern int SCardControl_Win(
			[In] SafeHandle cardHandle,
			[In] uint controlCode,
			[In] byte[] sendBuffer,
			[In] uint sendBufferLength,
			[Out] byte[] responseBuffer,
			[In] uint responseBufferLength,
			out uint responseLength);

		/// <summary>
		/// sendPci points to an SCARD_IO_REQUEST built by the caller. recvBufferLength carries the
		/// capacity of recvBuffer in and the response length out, unlike SCardControl, which takes
		/// capacity and result length as separate arguments.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardTransmit", ExactSpelling = true)]
		private static extern int SCardTransmit_Win(
			[In] SafeHandle cardHandle,
			[In] IntPtr sendPci,
			[In] byte[] sendBuffer,
			[In] uint sendBufferLength,
			[Out, Optional, In] IntPtr recvPci,
			[Out] byte[] recvBuffer,
			[In, Out] ref uint recvBufferLength);

		/// <summary>
		/// As with SCardListReaders, a null responseBuffer makes the call report only the length it
		/// needs.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardGetAttrib", ExactSpelling = true)]
		private static extern int SCardGetAttrib_Win(
			[In] SafeHandle cardHandle,
			[In] uint attributeId,
			[Out] byte[] responseBuffer,
			[In, Out] ref uint length);

		[DllImport(WinSCardLibrary, EntryPoint = "SCardSetAttrib", ExactSpelling = true)]
		private static extern int SCardSetAttrib_Win(
			[In] SafeHandle cardHandle,
			[In] uint attributeId,
			[In] byte[] sendBuffer,
			[In] uint sendBufferLength);

		/// <summary>
		/// Begin and end must pair on the same card handle; the cardAction given at the end says
		/// what happens to the card once the lock is dropped.
		/// </summary>
		[DllImport(WinSCardLibrary, EntryPoint = "SCardBeginTransaction", ExactSpelling = true)]
		private static extern int SCardBeginTransaction_Win(
			[In] SafeHandle cardHandle);

		[DllImport(WinSCardLibrary, EntryPoint = "SCardEndTransaction", ExactSpelling = true)]
		private static extern int SCardEndTransaction_Win(
			[In] SafeHandle cardHandle,
			[In] uint cardAction);
		#endregion

		/// <summary>
		/// ASCII decodes the byte buffers filled by the ANSI exports; any byte above 0x7F comes out
		/// as '?'.
		/// </summary>
		public Encoding TextEncoding => Encoding.ASCII;


		/// <summary>
		/// API wrappers
		/// </summary>
		#region Establish/Release Context

		public PcScError EstablishContext(uint contextScope, out IntPtr contextHandle)
		{
			// Both reserved arguments are null pointers; contextHandle is only meaningful when the
			// result is success.
			return (PcScError)SCardEstablishContext_Win(
				contextScope,
				IntPtr.Zero,
				IntPtr.Zero,
				out contextHandle
			);
		}

		public PcScError ReleaseContext(IntPtr contextHandle)
		{
			return (PcScError)SCardReleaseContext_Win(contextHandle);
		}

		public PcScError IsValidContext(IntPtr contextHandle)
		{
			return (PcScError)SCardIsValidContext_Win(contextHandle);
		}

		public PcScError FreeMemory(SafeHandle contextHandle, IntPtr memoryHandle)
		{
			return (PcScError)SCardFreeMemory_Win(contextHandle, memoryHandle);
		}

		#endregion

		#region List Readers

		/// <summary>
		/// A null group list asks for the readers of all groups; bufferSize is the capacity going
		/// in and the length written or needed coming out.
		/// </summary>
		public PcScError ListReaders(SafeHandle contextHandle, byte[] buffer, ref uint bufferSize)
		{
			return (PcScError)SCardListReaders_Win(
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
			return (PcScError)SCardCancel_Win(contextHandle);
		}

		/// <summary>
		/// As in PcScOsX, the caller's list is replaced, not updated in place.
		/// </summary>
		public PcScError GetStatusChange(SafeHandle contextHandle, uint timeout,
			ref List<CommonReaderState> readerStates)
		{
			// Each state becomes a native struct; because of the In/Out marshalling the array is
			// both sent and copied back.
			var rs = readerStates.Select(s => (ReaderState) s).ToArray();

			var retVal = (PcScError)SCardGetStatusChange_Win(contextHandle, timeout, rs, (uint)rs.Length);

			// The list is rebuilt from the returned array whatever the result, so the caller gets
			// a new list object carrying the native event states even after a timeout or error.
			readerStates = rs.Select(s => (CommonReaderState) s).ToList();

			return retVal;
		}

		#endregion

		#region Connect/Disconnect

		public PcScError Connect(SafeHandle contextHandle, string readerName,
			uint accessMode, uint preferredProtocol, out IntPtr cardHandle, out uint activeProtocol)
		{
			return (PcScError)SCardConnect_Win(
				contextHandle,
				readerName,
				accessMode,
				preferredProtocol,
				out cardHandle,
				out activeProtocol
			);
		}

		public PcScError Reconnect(SafeHandle cardHandle, uint accessMode, uint preferredProtocol, uint cardAction,
			out uint activeProtocol)
		{
			return (PcScError)SCardReconnect_Win(
				cardHandle,
				accessMode,
				preferredProtocol,
				cardAction,
				out activeProtocol
			);
		}

		public PcScError Disconnect(IntPtr cardHandle, uint cardAction)
		{
			return (PcScError)SCardDisconnect_Win(
				cardHandle,
				cardAction
			);
		}

		#endregion

		#region Card/Transaction Status

		public PcScError Status(SafeHandle cardHandle, byte[] readerNamesBuffer, ref uint bufferLength, out uint cardState,
			out uint protocolId, byte[] atrBuffer, ref uint atrBufferLength)
		{
			return (PcScError)SCardStatus_Win(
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

		public PcScError Control(SafeHandle cardHandle, uint controlCode, byte[] sendBuffer, uint sendBufferLength,
			byte[] responseBuffer, uint responseBufferLength, out uint responseLength)
		{
			return (PcScError)SCardControl_Win(
				cardHandle,
				controlCode,
				sendBuffer,
				sendBufferLength,
				responseBuffer,
				responseBufferLength,
				out responseLength
			);
		}

		public PcScError Transmit(SafeHandle cardHandle, IntPtr sendPci, byte[] sendBuffer, uint sendBufferLength,
			IntPtr recvPci, byte[] recvBuffer, ref uint recvBufferLength)
		{
			return (PcScError)SCardTransmit_Win(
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

		public PcScError GetAttribute(SafeHandle cardHandle, uint attributeId, byte[] responseBuffer, ref uint length)
		{
			return (PcScError)SCardGetAttrib_Win(
				cardHandle,
				attributeId,
				responseBuffer,
				ref length
			);
		}

		public PcScError SetAttribute(SafeHandle cardHandle, uint attributeId, byte[] sendBuffer, uint sendBufferLength)
		{
			return (PcScError)SCardSetAttrib_Win(
				cardHandle,
				attributeId,
				sendBuffer,
				sendBufferLength
			);
		}

		#endregion

		#region Begin/End Transaction

		public PcScError BeginTransaction(SafeHandle cardHandle)
		{
			return (PcScError)SCardBeginTransaction_Win(cardHandle);
		}

		public PcScError EndTransaction(SafeHandle cardHandle, uint cardAction)
		{
			return (PcScError)SCardEndTransaction_Win(cardHandle, cardAction);
		}

		#endregion
	}
}
