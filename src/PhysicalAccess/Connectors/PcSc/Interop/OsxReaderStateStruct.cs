using System;
using System.Runtime.InteropServices;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Interop
{
	/// <summary>
	/// SCARD_READERSTATE of macOS PCSC.framework: 32-bit DWORDs and #pragma pack(1), so the
	/// struct is 61 bytes on 64-bit with no padding.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	internal struct OsxReaderStateStruct
	{
		private const int MaxAtrSize = 33;

		/// <summary>
		/// A marshalled string, because PcScOsX hands the array straight to the marshaller: it
		/// allocates the native copy for the call and frees it afterwards.
		/// </summary>
		[MarshalAs(UnmanagedType.LPStr)]
		public string szReader;
		public IntPtr pvUserData;
		public uint dwCurrentState;
		public uint dwEventState;
		public uint cbAtr;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAtrSize)]
		public byte[] rgbAtr;

		public static explicit operator OsxReaderStateStruct(CommonReaderState state)
		{
			return new OsxReaderStateStruct
			{
				szReader = state.ReaderName,
				pvUserData = state.UserData,
				dwCurrentState = state.CurrentState,
				dwEventState = state.EventState,
				cbAtr = (uint)state.AtrLength(MaxAtrSize),
				rgbAtr = state.AtrBuffer(MaxAtrSize)
			};
		}

		public static explicit operator CommonReaderState(OsxReaderStateStruct state)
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
}
