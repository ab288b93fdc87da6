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
			var atr = new byte[MaxAtrSize];
			var atrLength = Math.Min(state.Atr?.Length ?? 0, MaxAtrSize);
			if (atrLength > 0)
			{
				Array.Copy(state.Atr, atr, atrLength);
			}

			return new OsxReaderStateStruct
			{
				szReader = state.ReaderName,
				pvUserData = state.UserData,
				dwCurrentState = state.CurrentState,
				dwEventState = state.EventState,
				cbAtr = (uint)atrLength,
				rgbAtr = atr
			};
		}

		public static explicit operator CommonReaderState(OsxReaderStateStruct state)
		{
			// cbAtr comes from the service; it is clamped so a bad value cannot overrun rgbAtr.
			var atrLength = (int)Math.Min(state.cbAtr, (uint)(state.rgbAtr?.Length ?? 0));
			var atr = new byte[atrLength];
			if (atrLength > 0)
			{
				Array.Copy(state.rgbAtr, atr, atrLength);
			}

			return new CommonReaderState
			{
				ReaderName = state.szReader,
				UserData = state.pvUserData,
				CurrentState = state.dwCurrentState,
				EventState = state.dwEventState,
				Atr = atr
			};
		}
	}
}
