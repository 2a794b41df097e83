using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SeedTCPlibv9.Tests {
	// mSeedTCP as a COM client calls it; the test's own TcpListener on 127.0.0.1 plays the device.
	public class SeedTCPTests : IDisposable {

		/// <summary>
		/// Port 0 lets the system choose a free port, and the constructor reads it back once Start
		/// has bound the listener.
		/// </summary>
		private readonly TcpListener Device = new TcpListener(IPAddress.Loopback, 0);
		private readonly mSeedTCP Tcp = new mSeedTCP();
		private readonly int Port;

		public SeedTCPTests() {
			Device.Start();
			Port = ((IPEndPoint)Device.LocalEndpoint).Port;
		}

		public void Dispose() {
			Device.Stop();
		}

		/// <summary>
		/// Binds a free port and releases it at once, which gives a port that has no listener when
		/// it is returned; tests use it where a connection must be refused.
		/// </summary>
		private int ClosedPort() {
			TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
			Listener.Start();
			int Closed = ((IPEndPoint)Listener.LocalEndpoint).Port;
			Listener.Stop();
			return Closed;
		}

		[Fact]
		public void InitOpensTheSlots() {
			Assert.Equal(0, Tcp.Init(2));
			Assert.False(Tcp.IsConnected(1));
			// Init(2) makes slots 0 and 1 only, so slot 2 throws IndexOutOfRangeException instead
			// of returning false.
			Assert.Throws<IndexOutOfRangeException>(() => Tcp.IsConnected(2));
		}

		[Fact]
		public void BlockingScanReturnsOnlyTheHostsThatAccept() {
			// 127.0.0.2 answers ping but has no listener on the port.
			string[] Hosts = { "127.0.0.1", "127.0.0.2" };
			Assert.Equal(new[] { "127.0.0.1" }, Tcp.Scan(ref Hosts, Port, 2000, true));
		}

		[Fact]
		public void BlockingScanWithNoHostAcceptingReturnsEmptyString() {
			string[] Hosts = { "127.0.0.1", "127.0.0.2" };
			// When no host accepts, the result is an array holding one empty string, not an empty
			// array.
			Assert.Equal(new[] { "" }, Tcp.Scan(ref Hosts, ClosedPort(), 300, true));
		}

		[Fact]
		public void BackgroundScanBringsItsListByScanResponse() {
			string[] Found = null;
			ManualResetEventSlim Done = new ManualResetEventSlim();
			Tcp.ScanResponse += (ref string[] HostFound) => { Found = HostFound; Done.Set(); };
			string[] Hosts = { "127.0.0.1", "127.0.0.2" };
			// Done.Wait(10000) puts a limit on how long the test waits for the event.
			Assert.Equal(new[] { "SCAN_IN_PROGRESS" }, Tcp.Scan(ref Hosts, Port, 2000, false));
			Assert.True(Done.Wait(10000));
			Assert.Equal(new[] { "127.0.0.1" }, Found);
			// An empty list ends at once; its ScanResponse comes only if the handler is hooked up first.
			Hosts = new string[0];
			// Done is reset on each pass, so each Wait sees only that pass's ScanResponse. Twenty
			// passes let an event lost by timing fail at least one of them.
			for (int i = 0; i < 20; i++) {
				Done.Reset();
				Tcp.Scan(ref Hosts, Port, 300, false);
				Assert.True(Done.Wait(2000));
				Assert.Equal(new[] { "" }, Found);
			}
		}

		[Fact]
		public void ConnectAndDisconnect() {
			Tcp.Init(1);
			// Connect succeeds without AcceptTcpClient being called, because the handshake
			// completes in the listener's backlog.
			Assert.Equal(0, Tcp.Connect(0, "127.0.0.1", Port, 2000));
			Assert.True(Tcp.IsConnected(0));
			Assert.Equal(0, Tcp.Disconnect(0));
			Assert.False(Tcp.IsConnected(0));
		}

		[Fact]
		public void ConnectToAPortWithNoListenerFails() {
			Tcp.Init(1);
			Assert.NotEqual(0, Tcp.Connect(0, "127.0.0.1", ClosedPort(), 300));
			Assert.False(Tcp.IsConnected(0));
		}

		[Fact]
		public void CommandIsSentAndItsResponseRead() {
			Tcp.Init(1);
			// The task accepts the connection made below, reads once, and writes back the same
			// bytes it got.
			Task.Run(() => {
				using (TcpClient Peer = Device.AcceptTcpClient()) {
					byte[] Received = new byte[4];
					int Count = Peer.GetStream().Read(Received, 0, Received.Length);
					Peer.GetStream().Write(Received, 0, Count);
				}
			});
			Assert.Equal(0, Tcp.Connect(0, "127.0.0.1", Port, 2000));
			byte[] Command = { 1, 2, 3, 4 };
			Assert.Equal(0, Tcp.WriteCommand(0, ref Command));
			byte[] Response = new byte[4];
			// Response is filled in place; 0 means all four bytes came before the 2000 ms timeout.
			Assert.Equal(0, Tcp.ReadCommandResponse(0, ref Response, 2000));
			Assert.Equal(Command, Response);
			Tcp.Disconnect(0);
		}

		[Fact]
		public void WriteCommandOnASlotNeverConnectedGivesOne() {
			Tcp.Init(1);
			byte[] Command = { 1 };
			// A slot that was never connected gives 1 rather than throwing.
			Assert.Equal(1, Tcp.WriteCommand(0, ref Command));
		}

		[Fact]
		public void ReadCommandResponseGivesOneWhenTheResponseFallsShort() {
			Tcp.Init(1);
			Assert.Equal(0, Tcp.Connect(0, "127.0.0.1", Port, 2000));
			using (TcpClient Peer = Device.AcceptTcpClient()) {
				byte[] Response = new byte[4];
				Stopwatch Clock = Stopwatch.StartNew();
				// With nothing sent, the call gives 1 after about the 300 ms timeout; the upper
				// bound of 5000 leaves room for a slow machine.
				Assert.Equal(1, Tcp.ReadCommandResponse(0, ref Response, 300));
				Assert.InRange(Clock.ElapsedMilliseconds, 250, 5000);
				// Fewer bytes than the buffer, then the device closes the connection.
				Peer.GetStream().Write(new byte[] { 1, 2 }, 0, 2);
				Assert.Equal(1, Tcp.ReadCommandResponse(0, ref Response, 300));
				Peer.Close();
				// After the peer closes, the stream ends before the buffer is full, and the result
				// is still 1.
				Assert.Equal(1, Tcp.ReadCommandResponse(0, ref Response, 300));
			}
			Tcp.Disconnect(0);
		}

		[Fact]
		public void HostAddressesListsThisComputersAddresses() {
			string[] Addresses = Tcp.HostAddresses();
			Assert.NotEmpty(Addresses);
			Assert.All(Addresses, Address => Assert.True(IPAddress.TryParse(Address, out _)));
		}

		[Fact]
		public void MsWaitSleeps() {
			Stopwatch Clock = Stopwatch.StartNew();
			Assert.Equal(0, Tcp.msWait(200));
			// The limit is 190 rather than 200 to allow for the resolution of the sleep timer.
			Assert.True(Clock.ElapsedMilliseconds >= 190);
		}
	}
}
