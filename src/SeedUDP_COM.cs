/*
 * Listens on UDP port 10002 for datagrams from devices and turns them into COM events.
 * StartDeviceAnnounceService binds the socket and starts a chain in which each UdpMsgReceived
 * callback handles one datagram and then posts the next BeginReceive. StopDeviceAnnounceService
 * closes the socket, which ends the chain. Datagrams starting with byte 255 are split into framed
 * messages raised as MsgReceived. Other datagrams of at least 26 bytes are device announcements,
 * raised as DeviceAnnounce after a ping check.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SeedTCPlibv9 {

	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	public interface _SeedUDP {

		[DispId(11)]
		int StartDeviceAnnounceService();
		[DispId(12)]
		int StopDeviceAnnounceService();
	}

	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(SeedUDPEvents))]
	public class SeedUDP : _SeedUDP {

		public event DeviceAnnounceEventHandler DeviceAnnounce;
		public delegate void DeviceAnnounceEventHandler(string Host, ref Byte[] Msg, Byte IsReachable);

		public event MsgReceivedEventHandler MsgReceived;
		public delegate void MsgReceivedEventHandler(string Host, ref Byte[] Msg);

		private const int UDP_PORT = 10002;
		private const int SCAN_MIN_SIZE_REPLY = 26;
		private const int COMMAND_SUCCESS = 0;
		private const int COMMAND_FAILED = 1;

		private UdpClient UdpClient;
		private IPEndPoint RemoteIpEndPoint;
		private bool IsConnected;

		public SeedUDP() {
			IsConnected = false;
		}

		public int StartDeviceAnnounceService() {
			if ((!(IsConnected))) {
				try {
					RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, UDP_PORT);
					UdpClient = new UdpClient();
					// Address reuse is set before Bind so that other sockets on this machine can
					// bind the same port alongside this one.
					UdpClient.ExclusiveAddressUse = false;
					UdpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
					UdpClient.Client.Bind(RemoteIpEndPoint);
				}
				catch (Exception ex) {
					UdpClient?.Close();
					return COMMAND_FAILED;
				}
				IsConnected = true;
				UdpClient.EnableBroadcast = true;
				UdpClient.BeginReceive(new AsyncCallback(UdpMsgReceived), null);
			}
			return COMMAND_SUCCESS;
		}

		public int StopDeviceAnnounceService() {
			if ((IsConnected)) {
				try {
					IsConnected = false;
					UdpClient.Close();
				}
				catch (Exception ex) {
					return COMMAND_FAILED;
				}
			}
			return COMMAND_SUCCESS;
		}

		private void UdpMsgReceived(IAsyncResult Res) {
			Byte[] Message;
			int MsgSize = 0;
			int MsgLength = 0;
			Ping PingSender = new Ping();
			int RetryCounter = 0;
			PingReply Reply;
			Byte[] Datagram;
			int MsgTypeIdx = 0;

			try {
				Datagram = UdpClient.EndReceive(Res, ref RemoteIpEndPoint);
				MsgSize = Datagram.Length;

				// Multiple concatenated messages
				if (Datagram[0] == 255) {
					MsgTypeIdx = 0;
					// Each frame carries its total length, header included, in bytes 1 and 2 as a
					// big-endian value. For example, bytes 00 0C give 12, so 12 bytes starting at
					// the frame's first byte are copied and the next frame starts 12 bytes later.
					while (MsgSize > 5) {
						MsgLength = Datagram[MsgTypeIdx + 1] * 256 + Datagram[MsgTypeIdx + 2];
						// Parsing stops on a length of 0, on a length beyond the remaining bytes,
						// or when 5 bytes or fewer remain.
						if (MsgLength > 0 && MsgLength <= MsgSize) {
							Message = new byte[MsgLength];
							for (int i = 0; i <= MsgLength - 1; i++) {
								Message[i] = Datagram[MsgTypeIdx + i];
							}
							MsgReceived?.Invoke(RemoteIpEndPoint.Address.ToString(), ref Message);
							MsgTypeIdx += MsgLength;
							MsgSize -= MsgLength;
						}
						else {
							break;
						}
					}
				}
				else if ((MsgSize >= SCAN_MIN_SIZE_REPLY)) {
					// Device announce
					while (true) {
						// Sends up to four pings of 3000 ms each: the first success raises
						// IsReachable 1, and a fourth failure raises IsReachable 0. This blocks
						// the callback, so no new datagram is received meanwhile.
						Reply = PingSender.Send(RemoteIpEndPoint.Address.ToString(), 3000);
						if (Reply.Status == IPStatus.Success) {
							DeviceAnnounce?.Invoke(RemoteIpEndPoint.Address.ToString(), ref Datagram, 1);
							break;
						}
						else {
							RetryCounter += 1;
							if (RetryCounter > 3) {
								DeviceAnnounce?.Invoke(RemoteIpEndPoint.Address.ToString(), ref Datagram, 0);
								break;
							}
						}
					}
				}
			}
			catch (Exception ex) {
			}
			PingSender.Dispose();
			try {
				// Re-armed after every datagram, even a failed one; once the socket is closed this
				// throws and the chain ends quietly.
				UdpClient.BeginReceive(new AsyncCallback(UdpMsgReceived), null);
			}
			catch (Exception ex) {
			}
		}
	}

	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	public interface SeedUDPEvents {

		[DispId(10)]
		void DeviceAnnounce(string Host, ref Byte[] Msg, Byte IsReachable);

		[DispId(14)]
		void MsgReceived(string Host, ref Byte[] Msg);
	}
}
