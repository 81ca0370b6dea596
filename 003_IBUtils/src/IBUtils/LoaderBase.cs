/*
 * Shared connection plumbing for the loaders. Create builds a client that logs errors, Connect
 * opens the socket and starts a thread that pumps incoming messages, and GetNextRequestId hands
 * out ids so that replies can be matched to their requests.
 */
using IBApi;
using IBApi.Messages;
using System;
using System.Threading;

namespace IBUtils
{
	public abstract class LoaderBase
	{
		/// <summary>
		/// Incremented before use, so the first id handed out is 2.
		/// </summary>
		private int reqId = 1;

		protected IBClient Create()
		{
			var ibc = new IBClient(new EReaderMonitorSignal());
			ibc.Error += Client_Error;
			return ibc;
		}

		protected void Connect(IBClient client)
		{
			client.ClientId = 11;
			client.ClientSocket.eConnect("127.0.0.1", 7496, client.ClientId);
			var reader = new EReader(client.ClientSocket, client.Signal);

			reader.Start();
			// The pump is a background thread, so it does not keep the process running after Main
			// returns.
			var thread = new Thread(() =>
			{
				while (client.ClientSocket.IsConnected())
				{
					client.Signal.waitForSignal();
					reader.processMsgs();
				}
			})
			{
				IsBackground = true
			};
			thread.Start();
		}

		protected int GetNextRequestId()
		{
			return Interlocked.Increment(ref reqId);
		}

		private void Client_Error(int id, int errorCode, string errorMsg, Exception exception)
		{
			if (id < 1)
				return;

			Console.WriteLine($"{errorCode}: {errorMsg}");
		}
	}
}
