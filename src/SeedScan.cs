/*
 * Finds hosts that answer both a ping and a TCP connect on a given port, working on a background
 * thread. StartAsync hands its arguments to a ScanStarter, whose Run calls Scan. Scan first sends
 * one asynchronous ping per host and waits until NrHostPinged has counted every host, then tries a
 * TCP connection to each address that replied. Addresses that accept the connection are gathered
 * in HostFoundList, copied to Result and passed to the Completed event. WaitScanCompletion joins
 * the thread and returns Result, so it must follow StartAsync.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.VisualBasic.CompilerServices;

namespace SeedTCPlibv9 {
	public class SeedScan {

		public event CompletedEventHandler Completed;
		public delegate void CompletedEventHandler(ref string[] HostFound);

		private const int CONNECTION_SUCCESS = 0;
		private const int CONNECTION_TIMEOUT = 1;
		private const int CONNECTION_FAILED = 2;
		private string[] Result;
		private Thread ScanThread;
		private int NrHostPinged;
		private string[] PingedList;
		private System.Collections.ArrayList HostFoundList;

		public SeedScan() {
			HostFoundList = new System.Collections.ArrayList();
		}

		/// <summary>
		/// Always returns 0 at once; the outcome arrives later through Completed or
		/// WaitScanCompletion.
		/// </summary>
		public int StartAsync(string[] HostList, int Port, int Timeout) {
			ScanStarter starter = new ScanStarter(this);
			starter.HostList = HostList;
			starter.Port = Port;
			starter.Timeout = Timeout;
			ScanThread = new Thread(new ThreadStart(starter.Run));
			ScanThread.IsBackground = true;
			ScanThread.Start();
			return 0;
		}

		private int Scan(string[] HostList, int Port, int Timeout) {
			this.NrHostPinged = 0;
			// Slots are filled in the order replies arrive, not in host order, and each holds
			// either the replying address or an empty string.
			this.PingedList = new string[HostList.Length];
			for (int i = 0; i <= HostList.Length - 1; i++) {
				Ping(HostList[i], Timeout);
				Thread.Sleep(3);
			}
			// Every ping path (success, failure, or a throw from SendAsync) increments
			// NrHostPinged once, and that is what ends this wait.
			while (this.NrHostPinged < HostList.Length) { Thread.Sleep(10); }

			for (int i = 0; i <= HostList.Length - 1; i++) {
				if (Operators.CompareString(this.PingedList[i], "", false) != 0 &&
					this.TryConnect(this.PingedList[i], Port, Timeout) == 0) {
					this.HostFoundList.Add(this.PingedList[i]);
				}
			}

			if ((this.HostFoundList.Count == 0)) {
				// When no host is found, Result is a one-element array holding an empty string,
				// never an empty array.
				this.Result = new string[1] { "" };
			}
			else {
				this.Result = new string[this.HostFoundList.Count];
				for (int i = 0; i <= this.HostFoundList.Count - 1; i++) {
					this.Result[i] = Conversions.ToString(this.HostFoundList[i]);
				}
			}

			Completed?.Invoke(ref Result);
			return 0;
		}

		public string[] WaitScanCompletion() {
			if (this.ScanThread.IsAlive) {
				this.ScanThread.Join();
			}

			return this.Result;
		}

		private void Ping(string Host, int Timeout) {
			Ping myPing = new Ping();

			myPing.PingCompleted += new PingCompletedEventHandler(OnPingCompletion);
			try {
				myPing.SendAsync(Host, Timeout, null);
			}
			catch (Exception ex) {
				// SendAsync threw, so no completion callback will come; the slot is filled and
				// counted here instead.
				myPing.Dispose();
				lock (this.PingedList) {
					this.PingedList[this.NrHostPinged] = "";
					Interlocked.Increment(ref this.NrHostPinged);
				}
			}
		}

		private void OnPingCompletion(object Sender, PingCompletedEventArgs EventArgs) {
			lock (this.PingedList) {
				if (EventArgs.Reply != null && EventArgs.Reply.Status == IPStatus.Success) {
					this.PingedList[this.NrHostPinged] = EventArgs.Reply.Address.ToString();
				}
				else {
					this.PingedList[this.NrHostPinged] = "";
				}
				Interlocked.Increment(ref this.NrHostPinged);
			}
			((Ping)Sender).Dispose();
		}

		private int TryConnect(string Host, int Port, int msTimeout) {
			TcpClient tcpClient;
			int msCounter = 0;

			tcpClient = new TcpClient();
			try {
				IAsyncResult ConnectResult = tcpClient.BeginConnect(Host, Port, null, null);
				while ((!(tcpClient.Connected))) {
					if (ConnectResult.IsCompleted) {
						// EndConnect throws when the attempt was refused, which lands in the catch
						// and returns CONNECTION_FAILED.
						tcpClient.EndConnect(ConnectResult);
					}
					Thread.Sleep(10);
					msCounter += 10;
					// Polls in 10 ms steps: with msTimeout 100, the eleventh step makes msCounter
					// 110 and returns CONNECTION_TIMEOUT.
					if ((msCounter > msTimeout)) {
						tcpClient.Close();
						return CONNECTION_TIMEOUT;
					}
				}
			}
			catch (Exception ex) {
				tcpClient.Close();
				return CONNECTION_FAILED;
			}
			tcpClient.Close();
			return CONNECTION_SUCCESS;
		}

		class ScanStarter {

			SeedScan Owner;
			public ScanStarter(SeedScan Scanner) {
				Owner = Scanner;
			}

			public string[] HostList;
			public int Port;
			public int Timeout;
			public void Run() {
				Owner.Scan(HostList, Port, Timeout);
			}
		}
	}
}
