// Stand-in for a Seed device (hardware these machines lack), not a model of one: it echoes each TCP
// command on 127.0.0.1 and, every second, sends one announce and one datagram of two framed messages
// to 127.0.0.1 UDP port 10002.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SeedDevice {
	class Program {

		static void Main(string[] args) {
			int Port = args.Length > 0 ? int.Parse(args[0]) : 10001;
			TcpListener Listener = new TcpListener(IPAddress.Loopback, Port);
			Listener.Start();
			new Thread(SendDatagrams) { IsBackground = true }.Start();
			Console.WriteLine("Seed device stand-in on 127.0.0.1:" + Port);
			while (true) {
				TcpClient Client = Listener.AcceptTcpClient();
				new Thread(() => Echo(Client)) { IsBackground = true }.Start();
			}
		}

		static void Echo(TcpClient Client) {
			using (Client) {
				NetworkStream Stream = Client.GetStream();
				byte[] Buffer = new byte[1024];
				int Count;
				try {
					while ((Count = Stream.Read(Buffer, 0, Buffer.Length)) > 0) {
						Stream.Write(Buffer, 0, Count);
					}
				}
				catch (IOException) { }
			}
		}

		static void SendDatagrams() {
			UdpClient Udp = new UdpClient();
			// An announce: 26 bytes, the first not 255.
			byte[] Announce = new byte[26];
			Announce[0] = 1;
			// Two messages: 255, length high byte, length low byte, payload; the length counts the whole message.
			byte[] Messages = { 255, 0, 6, 1, 2, 3, 255, 0, 7, 4, 5, 6, 7 };
			while (true) {
				Udp.Send(Announce, Announce.Length, "127.0.0.1", 10002);
				Udp.Send(Messages, Messages.Length, "127.0.0.1", 10002);
				Thread.Sleep(1000);
			}
		}
	}
}
