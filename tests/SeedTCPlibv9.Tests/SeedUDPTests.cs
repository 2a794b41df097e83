using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SeedTCPlibv9.Tests {
	// SeedUDP as a COM client calls it; the tests share UDP port 10002, so they stay in this one class.
	public class SeedUDPTests : IDisposable {

		private readonly SeedUDP Udp = new SeedUDP();
		private readonly BlockingCollection<string> Events = new BlockingCollection<string>();
		private readonly UdpClient Device = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));

		public SeedUDPTests() {
			// The handlers run on SeedUDP's receiving thread, and BlockingCollection lets them add
			// events while the test thread takes them.
			Udp.DeviceAnnounce += (string Host, ref byte[] Msg, byte IsReachable) => Events.Add("announce " + Host + " " + Msg.Length + " " + IsReachable);
			Udp.MsgReceived += (string Host, ref byte[] Msg) => Events.Add("msg " + Host + " " + string.Join(",", Msg));
		}

		public void Dispose() {
			Udp.StopDeviceAnnounceService();
			Device.Close();
		}

		private void Send(params byte[] Datagram) {
			Device.Send(Datagram, Datagram.Length, new IPEndPoint(IPAddress.Loopback, 10002));
		}

		private string Next() {
			string Event;
			Assert.True(Events.TryTake(out Event, 10000), "no event came");
			return Event;
		}

		[Fact]
		public void AnnounceIsRaisedForTheReachableSender() {
			Assert.Equal(0, Udp.StartDeviceAnnounceService());
			byte[] Announce = new byte[26];
			Announce[0] = 1;
			Send(Announce);
			// The event shows the sender's host, the 26-byte length of Msg and 1 for IsReachable.
			Assert.Equal("announce 127.0.0.2 26 1", Next());
			Assert.Equal(0, Udp.StopDeviceAnnounceService());
		}

		[Fact]
		public void StartGivesOneWhenThePortIsTaken() {
			using (UdpClient Other = new UdpClient(10002)) {
				// Another socket already holds port 10002, so Start gives 1.
				Assert.Equal(1, Udp.StartDeviceAnnounceService());
			}
		}

		[Fact]
		public void EachFramedMessageIsRaisedApart() {
			Udp.StartDeviceAnnounceService();
			// Each frame is 255, a two-byte big-endian length and the payload, with the header
			// counted in the length: 6 covers bytes 0 to 5, and 7 covers bytes 6 to 12. Each frame
			// is raised whole, header included.
			Send(255, 0, 6, 1, 2, 3, 255, 0, 7, 4, 5, 6, 7);
			Assert.Equal("msg 127.0.0.2 255,0,6,1,2,3", Next());
			Assert.Equal("msg 127.0.0.2 255,0,7,4,5,6,7", Next());
		}

		[Fact]
		public void ShortDatagramRaisesNoAnnounce() {
			Udp.StartDeviceAnnounceService();
			// Twenty-five bytes is one short of an announce, and the first byte is 0, not 255, so
			// this datagram raises nothing and the next event is the message.
			Send(new byte[25]);
			Send(255, 0, 6, 1, 2, 3);
			Assert.Equal("msg 127.0.0.2 255,0,6,1,2,3", Next());
		}

		[Fact]
		public void FrameRunningPastTheDatagramOrOfLengthZeroEndsIt() {
			Udp.StartDeviceAnnounceService();
			// The second frame claims 50 bytes where only 7 remain, and the next datagram has a
			// frame of length 0; each is dropped with the rest of its datagram, and later
			// datagrams are still handled.
			Send(255, 0, 6, 1, 2, 3, 255, 0, 50, 4, 5, 6, 7);
			Send(255, 0, 6, 8, 9, 10, 255, 0, 0, 4, 5, 6, 7);
			Send(255, 0, 6, 11, 12, 13);
			Assert.Equal("msg 127.0.0.2 255,0,6,1,2,3", Next());
			Assert.Equal("msg 127.0.0.2 255,0,6,8,9,10", Next());
			Assert.Equal("msg 127.0.0.2 255,0,6,11,12,13", Next());
		}
	}
}
