/*
 * Accepts TCP connections on one endpoint and hands each one to a Worker running on its own
 * thread. Start binds the socket and starts the accept thread. Stop clears _IsStarted and stops
 * the socket, so the blocked accept throws and the thread ends, and it aborts each worker thread
 * not yet stopped. The worker list grows with each connection and is pruned of finished threads
 * every 1000 accepts.
 */
namespace SmileProxy
{
	using System;
	using System.Threading;
	using System.Collections;
	using System.Net;
	using System.Net.Sockets;

	/// <summary> TCPプロキシ </summary>
	public class Listener
	{
		//--------------------
		// Public Properties
		//--------------------

		/// <summary> サーバ起動状態 </summary>
		public bool IsStarted {
			get { return _IsStarted; }
		}

		//--------------------
		// Constructor
		//--------------------
		public Listener() : this(new IPEndPoint(IPAddress.Any, 9999))
		{
		}

		//--------------------
		// Constructor
		//--------------------
		public Listener(int localPort) : this(new IPEndPoint(IPAddress.Any, localPort))
		{
		}

		//--------------------
		// Constructor
		//--------------------
		public Listener(IPAddress localAddress, int localPort) : this(new IPEndPoint(localAddress, localPort))
		{
		}

		//--------------------
		// Fields
		//--------------------
		// 複数のスレッドから _IsStarted の値が参照・変更されるため、volatile 修飾子をつける。
		private volatile bool				_IsStarted = false;		// サーバ起動状態
		private ArrayList					_WorkerThreads = null;	// ワーカースレッドの配列
		private Thread						_ListenerThread = null;	// リスナースレッド
		private TcpListener					_ListenerSocket = null;	// リッスンソケット
		private IPEndPoint					_LocalEndPoint = null;	// ローカル IP

		//--------------------
		// Constructor
		//--------------------
		public Listener(IPEndPoint localEndPoint)
		{
			if (localEndPoint == null) {
				throw new ArgumentNullException("localEndPoint is null");
			}
			_LocalEndPoint = localEndPoint;
		}

		//--------------------
		// Public Methods
		//--------------------

		/// <summary> サーバの起動 </summary>
		public void Start()
		{
			// A second Start without a Stop throws. After Stop, the same instance can start again
			// with a fresh worker list and socket.
			if (_IsStarted) {
				throw new InvalidOperationException("The server is already started");
			}
			_IsStarted = true;
			_WorkerThreads = new ArrayList();
			_ListenerSocket = new TcpListener(_LocalEndPoint);
			// Binding happens here on the caller's thread, so a port already in use throws to the
			// caller.
			_ListenerSocket.Start();
			_ListenerThread = new Thread(new ThreadStart(Run));
			_ListenerThread.Start();
		}

		/// <summary> サーバの停止 </summary>
		public void Stop()
		{
			if (!_IsStarted) {
				return;
			}
			_IsStarted = false;
			// Stopping the TcpListener makes the pending AcceptSocket throw SocketException, which
			// Run catches to end the accept thread.
			_ListenerSocket.Stop();
			if (_WorkerThreads != null) {
				foreach (Thread thread in _WorkerThreads) {
					// Threads that already finished are skipped; the rest are aborted even
					// mid-transfer.
					if (thread.ThreadState != System.Threading.ThreadState.Stopped) {
						thread.Abort();
					}
				}
				_WorkerThreads = null;
			}
		}

		//--------------------
		// Private Methods
		//--------------------

		/// <summary> リスナースレッド </summary>
		private void Run()
		{
			int i = 0;
			Socket socket = null;
			Worker worker = null;
			Thread thread = null;
			try {
				while (_IsStarted) {
					socket = _ListenerSocket.AcceptSocket();
					i++;
					// 終了したワーカースレッドを定期的に取り除く
					if (i % 1000 == 0) {
						_CollectWorker();
					}
					worker = new Worker(socket);
					thread = new Thread(new ThreadStart(worker.Run));
					_WorkerThreads.Add(thread);
					thread.Start();
				}
			} catch (ThreadAbortException) {
				// スレッドの中断は無視する
				return;
			} catch (SocketException) {
				// 停止時に Accept は例外となる為、明示的に無視する。
				return;
			}
		}

		/// <summary> ワーカー情報のガベージコレクト </summary>
		private void _CollectWorker()
		{
			// Builds a new list holding only threads not yet Stopped and replaces the field, so
			// finished Worker threads are no longer referenced.
			ArrayList running = new ArrayList();
			foreach (Thread thread in _WorkerThreads) {
				if (thread.ThreadState != System.Threading.ThreadState.Stopped) {
					running.Add(thread);
				}
			}
			_WorkerThreads = running;
		}
	}
}
