/*
 * Binds the PC/SC calls of pcsc-lite through P/Invoke and adapts them to the 32-bit resource
 * manager and connection interfaces. Each public wrapper widens its uint arguments to the
 * pointer-sized native types, calls the import, narrows the out and ref values back, and turns the
 * LONG result into a PcScError with ToError. Reader states cross the boundary as the private
 * ReaderState struct, converted from and to CommonReaderState on every GetStatusChange call. No
 * wrapper checks the result; callers decide what an error means.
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
	/// pcsc-lite on Linux. Its DWORD is C unsigned long and its LONG (also SCARDCONTEXT and
	/// SCARDHANDLE) is C long, so both are pointer sized: they are nuint/nint in the imports
	/// and converted to the 32-bit values of the interfaces only in the wrappers.
	/// </summary>
	internal sealed class PcScLite : IPcScApi, IPcScResourceManagerApi, IPcScConnectionApi
	{
		/// <summary>
		/// The soname, not a path, so the dynamic loader's search (LD_LIBRARY_PATH included)
		/// picks the file.
		/// </summary>
		private const string PcScLiteLibrary = "libpcsclite.so.1";
		/// <summary>
		/// Applied to every import and to ReaderState, so strings are marshalled as LPStr
		/// throughout.
		/// </summary>
		private const CharSet CharacterSet = CharSet.Ansi;
		/// <summary>
		/// Must equal the rgbAtr size in pcsc-lite's structure. Five pointer-sized fields take 40
		/// bytes on 64-bit, adding 33 makes 73, and padding brings that to 80; a different size
		/// would shift every array element after the first.
		/// </summary>
		private const int MaxAtrSize = 33;

		/// <summary>
		/// SCARD_READERSTATE of pcsc-lite, naturally aligned (80 bytes on 64-bit). The reader name
		/// is a marshalled string, so the marshaller keeps it alive for the call and frees it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharacterSet)]
		private struct ReaderState
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string szReader;
			public IntPtr pvUserData;
			public nuint dwCurrentState;
			public nuint dwEventState;
			public nuint cbAtr;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAtrSize)]
			public byte[] rgbAtr;

			/// <summary>
			/// Sizes both ATR fields through MaxAtrSize so the fixed-length array fits the native
			/// field.
			/// </summary>
			public static explicit operator ReaderState(CommonReaderState state)
			{
				return new ReaderState
				{
					szReader = state.ReaderName,
					pvUserData = state.UserData,
					dwCurrentState = state.CurrentState,
					dwEventState = state.EventState,
					cbAtr = (nuint)state.AtrLength(MaxAtrSize),
					rgbAtr = state.AtrBuffer(MaxAtrSize)
				};
			}

			/// <summary>
			/// unchecked drops any bits above the low 32 of the state words instead of throwing.
			/// </summary>
			public static explicit operator CommonReaderState(ReaderState state)
			{
				return new CommonReaderState
				{
					ReaderName = state.szReader,
					UserData = state.pvUserData,
					CurrentState = unchecked((uint)state.dwCurrentState),
					EventState = unchecked((uint)state.dwEventState),
					Atr = CommonReaderState.AtrFrom(state.rgbAtr, state.cbAtr)
				};
			}
		}


		#region DllImports
		/// <summary>
		/// EstablishContext always passes zero for the two reserved arguments.
		/// </summary>
		[DllImport(PcScLiteLibrary, EntryPoint = "SCardEstablishContext", CharSet = CharacterSet)]
		private static extern nint SCardEstablishContext_Lite(
			[In] nuint scope,
			[Optional, In] IntPtr reserved1,
			[Optional, In] IntPtr reserved2,
			out nint contextHandle);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardIsValidContext", CharSet = CharacterSet)]
		private static extern nint SCardIsValidContext_Lite([In] nint contextHandle);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardReleaseContext", CharSet = CharacterSet)]
		private static extern nint SCardReleaseContext_Lite([In] nint contextHandle);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardFreeMemory", CharSet = CharacterSet)]
		private static extern nint SCardFreeMemory_Lite(
			[In] SafeHandle contextHandle,
			[In] IntPtr memoryHandle);

		/// <summary>
		/// Passing null for groups asks for the readers of every group; a null readers array asks
		/// only for the needed length, which comes back through the ref size.
		/// </summary>
		[DllImport(PcScLiteLibrary, EntryPoint = "SCardListReaders", CharSet = CharacterSet)]
		private static extern nint SCardListReaders_Lite(
			[In] SafeHandle contextHandle,
			[Optional, In, MarshalAs(UnmanagedType.LPStr)] string? groups,
			[Out] byte[] readers,
			[In, Out] ref nuint readersCharacterLength);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardCancel", CharSet = CharacterSet)]
		private static extern nint SCardCancel_Lite([In] SafeHandle contextHandle);

		/// <summary>
		/// SizeParamIndex = 3 ties the marshalled array length to the size argument.
		/// </summary>
		[DllImport(PcScLiteLibrary, EntryPoint = "SCardGetStatusChange", CharSet = CharacterSet)]
		private static extern nint SCardGetStatusChange_Lite(
			[In] SafeHandle contextHandle,
			[In] nuint timeout,
			[In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] ReaderState[] readerStates,
			[In] nuint size);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardConnect", CharSet = CharacterSet)]
		private static extern nint SCardConnect_Lite(
			[In] SafeHandle contextHandle,
			[In, MarshalAs(UnmanagedType.LPStr)] string readerName,
			[In] nuint accessMode,
			[In] nuint preferredProtocols,
			out nint cardHandle,
			out nuint activeProtocol);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardReconnect", CharSet = CharacterSet)]
		private static extern nint SCardReconnect_Lite(
			[In] SafeHandle cardHandle,
			[In] nuint accessMode,
			[In] nuint preferredProtocols,
			[In] nuint cardAction,
			out nuint activeProtocol);

		/// <summary>
		/// Takes a plain nint instead of a SafeHandle, matching the interface's IntPtr.
		/// </summary>
		[DllImport(PcScLiteLibrary, EntryPoint = "SCardDisconnect", CharSet = CharacterSet)]
		private static extern nint SCardDisconnect_Lite(
			[In] nint cardHandle,
			[In] nuint cardAction);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardStatus", CharSet = CharacterSet)]
		private static extern nint SCardStatus_Lite(
			[In] SafeHandle cardHandle,
			[Out] byte[] readerNamesBuffer,
			[In, Out] ref nuint readerNamesBufferLength,
			out nuint cardState,
			out nuint protocolId,
			[Out] byte[] answerToResetBuffer,
			[In, Out] ref nuint answerToResetBufferLength);

		/// <summary>
		/// The response capacity goes in by value, and the written length comes back in the last
		/// argument.
		/// </summary>
		[DllImport(PcScLiteLibrary, EntryPoint = "SCardControl", CharSet = CharacterSet)]
		private static extern nint SCardControl_Lite(
			[In] SafeHandle cardHandle,
			[In] nuint controlCode,
			[In] byte[] sendBuffer,
			[In] nuint sendBufferLength,
			[Out] byte[] responseBuffer,
			[In] nuint responseBufferLength,
			out nuint responseLength);

		/// <summary>
		/// The SCARD_IO_REQUEST pointers are built by the caller (two unsigned longs each) and
		/// passed through; recvPci may be IntPtr.Zero.
		/// </summary>
		[DllImport(PcScLiteLibrary, EntryPoint = "SCardTransmit", CharSet = CharacterSet)]
		private static extern nint SCardTransmit_Lite(
			[In] SafeHandle cardHandle,
			[In] IntPtr sendPci,
			[In] byte[] sendBuffer,
			[In] nuint sendBufferLength,
			[Out, Optional, In] IntPtr recvPci,
			[Out] byte[] recvBuffer,
			[In, Out] ref nuint recvBufferLength);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardGetAttrib", CharSet = CharacterSet)]
		private static extern nint SCardGetAttrib_Lite(
			[In] SafeHandle cardHandle,
			[In] nuint attributeId,
			[Out] byte[] responseBuffer,
			[In, Out] ref nuint length);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardSetAttrib", CharSet = CharacterSet)]
		private static extern nint SCardSetAttrib_Lite(
			[In] SafeHandle cardHandle,
			[In] nuint attributeId,
			[In] byte[] sendBuffer,
			[In] nuint sendBufferLength);

		[DllImport(PcScLiteLibrary, EntryPoint = "SCardBeginTransaction", CharSet = CharacterSet)]
		private static extern nint SCardBeginTransaction_Lite(
			[In] SafeHandle cardHandle);

		/// <summary>
		/// The cardAction given here is the disposition applied to the card when the transaction
		/// ends.
		/// </summary>
		[DllImport(PcScLiteLibrary, EntryPoint = "SCardEndTransaction", CharSet = CharacterSet)]
		private static extern nint SCardEndTransaction_Lite(
			[In] SafeHandle cardHandle,
			[In] nuint cardAction);
		#endregion

		/// <summary>
		/// Single-byte ASCII for the reader name buffers this class fills.
		/// </summary>
		public Encoding TextEncoding => Encoding.ASCII;

		/// <summary>
		/// A LONG return code carries the 32-bit PC/SC code in its low half (0x80100002 stays
		/// positive as a 64-bit long), so truncation gives the PcScError value.
		/// </summary>
		private static PcScError ToError(nint result)
		{
			// Going through long first makes this work on 32-bit as well: there LONG is 32 bits,
			// so 0x80100002 arrives as -2146435070, sign-extends, and its low 32 bits are again
			// 0x80100002.
			return (PcScError)unchecked((uint)(long)result);
		}


		/// <summary>
		/// API wrappers
		/// </summary>
		#region Establish/Release Context

		public PcScError EstablishContext(uint contextScope, out IntPtr contextHandle)
		{
			// contextScope widens implicitly to nuint, and because nint and IntPtr are the same
			// type, the handle passes straight out.
			return ToError(SCardEstablishContext_Lite(
				contextScope,
				IntPtr.Zero,
				IntPtr.Zero,
				out contextHandle
			));
		}

		public PcScError ReleaseContext(IntPtr contextHandle)
		{
			return ToError(SCardReleaseContext_Lite(contextHandle));
		}

		public PcScError IsValidContext(IntPtr contextHandle)
		{
			return ToError(SCardIsValidContext_Lite(contextHandle));
		}

		public PcScError FreeMemory(SafeHandle contextHandle, IntPtr memoryHandle)
		{
			return ToError(SCardFreeMemory_Lite(contextHandle, memoryHandle));
		}

		#endregion

		#region List Readers

		public PcScError ListReaders(SafeHandle contextHandle, byte[] buffer, ref uint bufferSize)
		{
			// ref arguments must match the native type exactly, so the length round-trips through
			// a pointer-sized local and is narrowed back afterwards.
			nuint size = bufferSize;
			var retVal = ToError(SCardListReaders_Lite(
				contextHandle,
				null,
				buffer,
				ref size
			));
			bufferSize = (uint)size;

			return retVal;
		}

		#endregion

		#region Track Reader Status

		public PcScError Cancel(SafeHandle contextHandle)
		{
			return ToError(SCardCancel_Lite(contextHandle));
		}

		/// <summary>
		/// As in PcScOsX, the caller's list is replaced, not updated in place.
		/// </summary>
		public PcScError GetStatusChange(SafeHandle contextHandle, uint timeout,
			ref List<CommonReaderState> readerStates)
		{
			// Each state becomes a fresh native struct, and the name string is marshalled for this
			// call only.
			var rs = readerStates.Select(s => (ReaderState) s).ToArray();

			// An INFINITE timeout of 0xFFFFFFFF widens to the same unsigned long value pcsc-lite checks.
			var retVal = ToError(SCardGetStatusChange_Lite(contextHandle, timeout, rs, (nuint)rs.Length));

			// The In/Out marshalling wrote back into the native array, and new CommonReaderState
			// objects replace the caller's list, so references to the old objects never see the
			// new event state.
			readerStates = rs.Select(s => (CommonReaderState) s).ToList();

			return retVal;
		}

		#endregion

		#region Connect/Disconnect

		public PcScError Connect(SafeHandle contextHandle, string readerName,
			uint accessMode, uint preferredProtocol, out IntPtr cardHandle, out uint activeProtocol)
		{
			var retVal = ToError(SCardConnect_Lite(
				contextHandle,
				readerName,
				accessMode,
				preferredProtocol,
				out cardHandle,
				out var protocol
			));
			// Narrowed to the 32-bit protocol the interface returns.
			activeProtocol = (uint)protocol;

			return retVal;
		}

		public PcScError Reconnect(SafeHandle cardHandle, uint accessMode, uint preferredProtocol, uint cardAction,
			out uint activeProtocol)
		{
			var retVal = ToError(SCardReconnect_Lite(
				cardHandle,
				accessMode,
				preferredProtocol,
				cardAction,
				out var protocol
			));
			activeProtocol = (uint)protocol;

			return retVal;
		}

		public PcScError Disconnect(IntPtr cardHandle, uint cardAction)
		{
			return ToError(SCardDisconnect_Lite(
				cardHandle,
				cardAction
			));
		}

		#endregion

		#region Card/Transaction Status

		public PcScError Status(SafeHandle cardHandle, byte[] readerNamesBuffer, ref uint bufferLength, out uint cardState,
			out uint protocolId, byte[] atrBuffer, ref uint atrBufferLength)
		{
			// Both capacities travel in, and both reported lengths come back whether or not the
			// call succeeded.
			nuint namesLength = bufferLength;
			nuint atrLength = atrBufferLength;
			var retVal = ToError(SCardStatus_Lite(
				cardHandle,
				readerNamesBuffer,
				ref namesLength,
				out var state,
				out var protocol,
				atrBuffer,
				ref atrLength
			));
			bufferLength = (uint)namesLength;
			atrBufferLength = (uint)atrLength;
			// State and protocol are narrowed to 32 bits.
			cardState = (uint)state;
			protocolId = (uint)protocol;

			return retVal;
		}

		#endregion

		#region Data Exchange (Control/Transmit)

		public PcScError Control(SafeHandle cardHandle, uint controlCode, byte[] sendBuffer, uint sendBufferLength,
			byte[] responseBuffer, uint responseBufferLength, out uint responseLength)
		{
			var retVal = ToError(SCardControl_Lite(
				cardHandle,
				controlCode,
				sendBuffer,
				sendBufferLength,
				responseBuffer,
				responseBufferLength,
				out var length
			));
			// responseLength is set even when the call returned an error.
			responseLength = (uint)length;

			return retVal;
		}

		public PcScError Transmit(SafeHandle cardHandle, IntPtr sendPci, byte[] sendBuffer, uint sendBufferLength,
			IntPtr recvPci, byte[] recvBuffer, ref uint recvBufferLength)
		{
			nuint length = recvBufferLength;
			var retVal = ToError(SCardTransmit_Lite(
				cardHandle,
				sendPci,
				sendBuffer,
				sendBufferLength,
				recvPci,
				recvBuffer,
				ref length
			));
			// The length the card sent is copied back even when the result is an error.
			recvBufferLength = (uint)length;

			return retVal;
		}

		#endregion

		#region Get/Set Attributes

		public PcScError GetAttribute(SafeHandle cardHandle, uint attributeId, byte[] responseBuffer, ref uint length)
		{
			// A null buffer asks only for the attribute's length, which comes back through length.
			nuint attributeLength = length;
			var retVal = ToError(SCardGetAttrib_Lite(
				cardHandle,
				attributeId,
				responseBuffer,
				ref attributeLength
			));
			length = (uint)attributeLength;

			return retVal;
		}

		public PcScError SetAttribute(SafeHandle cardHandle, uint attributeId, byte[] sendBuffer, uint sendBufferLength)
		{
			// sendBufferLength goes in by value, and the library reads that many bytes from
			// sendBuffer.
			return ToError(SCardSetAttrib_Lite(
				cardHandle,
				attributeId,
				sendBuffer,
				sendBufferLength
			));
		}

		#endregion

		#region Begin/End Transaction

		public PcScError BeginTransaction(SafeHandle cardHandle)
		{
			return ToError(SCardBeginTransaction_Lite(cardHandle));
		}

		public PcScError EndTransaction(SafeHandle cardHandle, uint cardAction)
		{
			return ToError(SCardEndTransaction_Lite(cardHandle, cardAction));
		}

		#endregion
	}
}
