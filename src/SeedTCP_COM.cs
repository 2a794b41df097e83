/*
 * Exposes connection slots and host scanning to COM clients through late-bound IDispatch
 * interfaces. Init must run first, because it allocates MaxNrConnections SeedTCP objects and every
 * connection method forwards to the slot at ConnectionIndex. An index outside
 * 0..MaxNrConnections-1 therefore throws IndexOutOfRangeException, and any call before Init throws
 * NullReferenceException. Scan uses a new SeedScan per call, either waiting for its result or
 * relaying it later through the ScanResponse event.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace SeedTCPlibv9 {

	/// <summary>
	/// COM clients bind to these DispId values, so changing them breaks existing callers; they do
	/// not overlap the ones in the SeedUDP interfaces.
	/// </summary>
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	public interface _mSeedTCP {

		[DispId(2)]
		int Init(int MaxNrConnections);
		[DispId(3)]
		string[] Scan(ref string[] HostList, int Port, int msTimeout, bool Blocking);
		[DispId(4)]
		int Connect(int ConnectionIndex, string Host, int Port, int msTimeout);
		[DispId(5)]
		int WriteCommand(int ConnectionIndex, ref Byte[] cmdBuf);
		[DispId(6)]
		int ReadCommandResponse(int ConnectionIndex, ref Byte[] cmdBuf, int msTimeout);
		[DispId(7)]
		int Disconnect(int ConnectionIndex);
		[DispId(8)]
		bool IsConnected(int ConnectionIndex);
		[DispId(9)]
		string[] HostAddresses();
		[DispId(13)]
		int msWait(int ms);
	}

	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	public interface mSeedTCPEvents {

		[DispId(1)]
		void ScanResponse(ref string[] HostFound);
	}

	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(mSeedTCPEvents))]
	public class mSeedTCP : _mSeedTCP {

		public event ScanResponseEventHandler ScanResponse;
		public delegate void ScanResponseEventHandler(ref string[] HostFound);

		private const int INIT_SUCCESS = 0;
		private const int INIT_FAILED = 1;
		private SeedTCP[] Connx;

		public int Init(int MaxNrConnections) {
			this.Connx = new SeedTCP[MaxNrConnections];
			for (int i = 0; i <= this.Connx.Length - 1; i++) {
				this.Connx[i] = new SeedTCP();
			}
			return INIT_SUCCESS;
		}

		public string[] Scan(ref string[] HostList, int Port, int msTimeout, bool Blocking) {
			SeedScan Scanner = new SeedScan();
			// The handler is attached only in non-blocking mode, so a blocking scan returns its
			// hosts directly and raises no event.
			if (!(Blocking)) {
				Scanner.Completed += ScanCompletionHandler;
			}
			Scanner.StartAsync(HostList, Port, msTimeout);
			if (Blocking) {
				return Scanner.WaitScanCompletion();
			}
			else {
				// This placeholder is returned at once; the real hosts arrive later through
				// ScanResponse, raised on the scan thread.
				return new string[1] { "SCAN_IN_PROGRESS" };
			}
		}

		public int Connect(int ConnectionIndex, string Host, int Port, int msTimeout) {
			return this.Connx[ConnectionIndex].Connect(Host, Port, msTimeout);
		}

		public int Disconnect(int ConnectionIndex) {
			return this.Connx[ConnectionIndex].Disconnect();
		}

		public bool IsConnected(int ConnectionIndex) {
			return this.Connx[ConnectionIndex].IsConnected();
		}

		public int WriteCommand(int ConnectionIndex, ref Byte[] cmdBuf) {
			return this.Connx[ConnectionIndex].WriteCommand(ref cmdBuf);
		}

		public int ReadCommandResponse(int ConnectionIndex, ref Byte[] cmdBuf, int msTimeout) {
			return this.Connx[ConnectionIndex].ReadCommandResponse(ref cmdBuf, msTimeout);
		}

		public string[] HostAddresses() {
			IPHostEntry IpEntry;
			IPAddress[] HostIpAddress;
			string[] HostAddr;
			// Lists every address the DNS resolver reports for the local machine name, in the
			// order it gives them.
			IpEntry = Dns.GetHostByName(Dns.GetHostName());
			HostIpAddress = IpEntry.AddressList;
			HostAddr = new string[HostIpAddress.Length];
			for (int i = 0; i <= HostAddr.Length - 1; i++) {
				HostAddr[i] = HostIpAddress[i].ToString();
			}
			return HostAddr;
		}

		public int msWait(int ms) {
			Thread.Sleep(ms);
			return 0;
		}

		private void ScanCompletionHandler(ref string[] HostFound) {
			ScanResponse?.Invoke(ref HostFound);
		}
	}
}
