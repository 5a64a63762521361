/*
 * Runs a TCP server that accepts up to two clients, gives each one its own clone of a prototype
 * service provider, and starts or stops the AmzServer process or the panel lights depending on
 * whether clients are connected. A background thread accepts sockets and registers the providers
 * under syncObject. Thread-pool callbacks drive each provider's accept and receive steps, and an
 * error in any of them drops every client. Start blocks its caller in an event loop that polls the
 * join, drop, timeout and hang events, so all AmzServer decisions run on that one thread. When the
 * last client leaves, a one-shot 3000 ms timer gives clients time to return before AmzServer is
 * relaunched or the lights are switched off. Stop, called from another thread, ends that loop,
 * releases the listener, events, timers, both drivers and the process handle, and then drops the
 * remaining connections.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Management;
using System.Runtime.Remoting;
using System.Diagnostics;

namespace RemoteCommunication
{
	public class TcpServer
	  {	
	  
		private const string AMZSERVER_START      = @"D:\HMI\RunAmzServer";
		private const string AMZSERVER_WORKDIR    = @"D:\HMI\";
		private const string AMZSERVER_WINDOW_NAME  = "AmazonServer";
		private const string AMZSERVER_PROCESS_NAME = "AmzServer";
		private const string HMI_PROCESS_NAME = "HMI";
		
		/// <summary>
		/// This one value is the interval of both one-shot timers. Plus 500 ms, it is also how long
		/// CloseAmzServer waits for an exit after WM_CLOSE.
		/// </summary>
		private const int   WAIT_DELAY_TIME       = 3000;

		/// <summary>
		/// ConnectionReadyHandler closes a new socket at once when this many providers are already
		/// listed, so a third client is refused.
		/// </summary>
		private const int	MAX_CONNECTIONS = 2;

		private int			port = 0;			// the server port

		private TcpListener		listener;		// TcpListener object used for ListenSocket		
		/// <summary>
		/// Holds TcpServiceProvider clones. It is changed only under syncObject, but the event loop
		/// also reads its count without the lock through CurrentConnections.
		/// </summary>
		private ArrayList		clientConnList;	// all the client connection objects

		/// <summary>
		/// Prototype that is only cloned here; each accepted socket is given its own Clone.
		/// </summary>
		private TcpServiceProvider	serviceProvider = null;
		private WaitCallback	acceptConnectionCallback;   // delegate for callback method AcceptConectionCallback 
		private AsyncCallback	receiveDataCallback; 		// delegate for callback method ReceiveData

		/// <summary>
		/// Set only by OnAmzServerExit, so CloseAmzServer can see the exit only of a process this
		/// class launched.
		/// </summary>
		private ManualResetEvent	waitForExitEvent;   // allows threads to signal each other
		private Process				procAmzserver   = null;

		/// <summary>
		/// Started when the last client drops; when it expires it sets clientTimeout.
		/// </summary>
		private System.Timers.Timer  multipleClientTimer = null;	// timer used to detect multiple connection requests
		/// <summary>
		/// Runs while exactly one client is connected; when it expires it sets clientHangEvent, and
		/// the loop then drops every connection.
		/// </summary>
		private System.Timers.Timer  hangingClientTimer = null;		// timer used to detect a hung client

		// support functionality to provide driver interface either locally or remotely

		private int				 driverPortNumber;
		/// <summary>
		/// Init builds both drivers together from the same settings (a local driver name, or a
		/// remote IP and port), and Stop closes both.
		/// </summary>
		private IDriver			 driverS    = null;
		private IDriver			 driverA    = null;

		/// <summary>
		/// Init clears this only when the registry value Display reads NONE in any letter case. It
		/// decides whether an empty server relaunches AmzServer or switches the panel lights off.
		/// </summary>
		private bool			 HmiEnabled = true;

		private Thread			   listeningThread;      // waits for connections
		/// <summary>
		/// Volatile because Stop writes it from another thread while ProcClientEvents reads it on
		/// every pass.
		/// </summary>
		private volatile bool	   procClientEvents  = false;   // runs continuously


		/// <summary>
		/// Guards clientConnList, the timer decisions in OnServerEvents and the teardown in Stop.
		/// </summary>
		private object			   syncObject = new object();
		private object			   eventsObject = new object();	// held by Start while it listens to the client events

		private AutoResetEvent	   clientDropEvent  = null;     // signalled by a
															    // TcpClientService object when a connection drops
		private AutoResetEvent	   clientJoinEvent  = null;     // signalled by a
																// TcpClientService object when a connection is made

		private AutoResetEvent	   clientTimeout = null;
		private AutoResetEvent     clientHangEvent = null;   // signalled by a hang timer

	private string driverName = "";
	private string driverIPnumber = "";

	private PanelDiodes.PanelDiode panelDiode = new PanelDiodes.PanelDiode();


		public IDriver DriverS 
		{
			get
			{
				return driverS;
			}
		}
		public IDriver DriverA
		{
			get
			{
				return driverA;
			}
		}
	public void SignalDrop()
	{
		// Stop has closed the events before it drops the connections left
		if (clientDropEvent != null)
		{
			clientDropEvent.Set();
		}
	}

	/// <summary>
	/// Wakes the event loop, which then calls OnServerEvents with NewClient true. It has no null
	/// check, so it must not be called after Stop has closed the events.
	/// </summary>
	public void SignalJoin()
	{
		clientJoinEvent.Set();
	}

	/// <summary>
	/// Called from the multipleClientTimer handler on a timer thread; the loop picks the event up
	/// with a 50 ms poll.
	/// </summary>
	private void SignalTimeout()
	{
		clientTimeout.Set();
	}

	/// <summary>
	/// Called from the hang timer's handler; the loop answers by dropping every connection.
	/// </summary>
	private void SignalClientHang()
	{
		clientHangEvent.Set();
	}

		/// <summary>
		/// Kept private so that every instance is built through a constructor that runs Init.
		/// </summary>
		private TcpServer() {}

		/// <summary>
		/// Local mode: a non-empty drivername makes Init create DSDriverLocal instances. An empty
		/// name sends Init down the remote branch with an empty IP and port 0.
		/// </summary>
		public TcpServer(TcpServiceProvider serviceprovider, int portnumber,
						 string drivername)
		{	
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			port					= portnumber;
			driverName				= drivername;
			serviceProvider			= serviceprovider;
		
			Init();

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}
	/// <summary>
	/// Remote mode: driverName stays empty, so Init creates DSDriverRemote instances for the given
	/// IP and port.
	/// </summary>
	public TcpServer(TcpServiceProvider serviceprovider, int serverport,
						 string driveripnumber, int driverportnumber)
		{	
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			serviceProvider			= serviceprovider;		
			port					= serverport;
			driverIPnumber			= driveripnumber;
			driverPortNumber		= driverportnumber;
		
			Init();

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}


		/// <summary>
		/// Builds everything but starts nothing: the listener is bound but not started, and the
		/// listening thread is only created. Start and ProcIncoming start them.
		/// </summary>
		private void Init()
		{
			clientConnList = new ArrayList();
			listener = new TcpListener(IPAddress.Parse("0.0.0.0"), port);

			waitForExitEvent = new ManualResetEvent(false);			

			// With AutoReset false both timers are one-shot, and Enabled turns false after one
			// Elapsed. CheckClientConnections and OnServerEvents rely on that Enabled value.
			multipleClientTimer = new System.Timers.Timer(WAIT_DELAY_TIME);
			multipleClientTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnNewClientTimout);
			multipleClientTimer.AutoReset = false;
			
			hangingClientTimer = new System.Timers.Timer(WAIT_DELAY_TIME);
			hangingClientTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnHangTimeout);
			hangingClientTimer.AutoReset = false;
			
			acceptConnectionCallback = new WaitCallback(AcceptConnectionHandler);
			receiveDataCallback = new AsyncCallback(ReceivedDataReadyHandler);

			clientDropEvent = new AutoResetEvent(false);
			clientJoinEvent = new AutoResetEvent(false);
			clientTimeout   = new AutoResetEvent(false);
			clientHangEvent = new AutoResetEvent(false);


			// As a background thread it does not keep the process alive. AcceptSocket blocks it
			// until a client arrives or the listener stops.
			listeningThread = new Thread(new ThreadStart(ProcIncoming));
            listeningThread.IsBackground = true;
			listeningThread.Name = "Socket listener";
			listeningThread.Priority = ThreadPriority.Normal;

			// A non-empty driverName, set only by the local constructor, selects local drivers;
			// otherwise the remote IP and port are used.
			if (driverName != "")
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "creating new DSDriverLocal with drivername: {0}", driverName);
				driverA = new DSDriverLocal(driverName);
				driverS = new DSDriverLocal(driverName);
			}
			else
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "creating new DSDriverRemote with ip: {0} and port: {1}", driverIPnumber, driverPortNumber);
				driverA = new DSDriverRemote(driverIPnumber, driverPortNumber);
				driverS = new DSDriverRemote(driverIPnumber, driverPortNumber);
			}

			Microsoft.Win32.RegistryKey key;
			// A missing key or value leaves HmiEnabled true, because GetValue falls back to Yes;
			// ToUpper makes none or None count as well.
			key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Welvovio\TM1800");
			if (key != null)
			{
				string sValue = (string)key.GetValue("Display", "Yes");
				if (sValue.ToUpper().CompareTo("NONE") == 0)
				{
					HmiEnabled = false;
				}
				key.Close();
			}
		}

		/// <summary>
		/// Blocks the calling thread. After launching AmzServer and the accept thread, it runs the
		/// event loop until Stop clears procClientEvents.
		/// </summary>
		public void Start()
		{		
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			if (HmiEnabled)
			{
				StartAmzServer();
			}

			listeningThread.Start();
		
		// turn the panel diode lights on 
		// this simply shows that the server is ready to accept connections.
			panelDiode.SetPanelDiodes(16, 0x0FFF);

			// Holding eventsObject for the whole loop lets Stop find out, by taking the same lock,
			// that the loop has ended.
			lock(eventsObject)
			{
				ProcClientEvents();
			}

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}
	
		/// <summary>
		/// Runs on listeningThread. Each socket that AcceptSocket returns is registered in
		/// ConnectionReadyHandler before the next accept.
		/// </summary>
		private void ProcIncoming()
		{
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			try
			{
                listener.Start();
				while(true)
				{
					Socket client = listener.AcceptSocket();
					ConnectionReadyHandler(client);
				}
			}
			catch (SocketException se)
			{
				DebugUtility.Logger.WriteException(System.Diagnostics.TraceLevel.Error, se);
				// Reached when listener.Start or AcceptSocket throws, for example once the
				// listener is stopped. The accept loop then ends and all current clients are
				// dropped.
				HandleException(se);
			}

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}


		// listen and respond to events signaled by the connections

		private void ProcClientEvents()
		{
			// Each event is polled with a 50 ms wait, so an idle pass takes about 200 ms. An
			// AutoResetEvent clears itself on a successful wait, so two Sets before one wait count
			// as a single event.
			procClientEvents = true;

			while(procClientEvents == true)
			{
				if (clientDropEvent.WaitOne(50, false))
				{
					OnServerEvents(this, new ServerEventArgs(false));
				}

				if (clientJoinEvent.WaitOne(50, false))
				{
					OnServerEvents(this, new ServerEventArgs(true));
				}

				if (clientTimeout.WaitOne(50, false))
				{
					// The timer fired 3000 ms after the last drop; checking the count again here
					// skips the action if a client came back meanwhile. With the display enabled
					// AmzServer is relaunched; with it disabled diodes 0 to 15 are cleared.
					if (CurrentConnections == 0 && HmiEnabled == true && !AmzServerRunning)
					{
						DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Starting AmzServer...");
						StartAmzServer();						
					}
					else if (CurrentConnections == 0 && HmiEnabled == false  && !AmzServerRunning)
					{
						// turn panel diode lights off because the client has dropped the connection
						short n;
						for (n=0; n<=15; n++)
						{
							panelDiode.SetPanelDiodes(n, 0);
						}
					}
				}

				// Called on every pass, so the hang timer follows the connection count within
				// about one pass.
				CheckClientConnections();		// check for a client that has connected & is hanging..			

				if (clientHangEvent.WaitOne(50, false))
				{	
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Error, "Client hang detected - dropping all connections");

					DropAllConnections();		// drop the connection
				}
			}

			procClientEvents = false;
		}


		/// <summary>
		/// Exactly one connection starts the one-shot hang timer, and zero or two stop it. Example:
		/// the first socket arrives at t=0 and no second one comes by t=3 s; the timer fires, the
		/// loop sees clientHangEvent and drops all connections. A second connection before then
		/// stops the timer.
		/// </summary>
		private void CheckClientConnections()
		{
			if (CurrentConnections == 1)
			{
				if (!hangingClientTimer.Enabled)
				{		
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Error, "starting hang timer");
					hangingClientTimer.Start();
				}
			}
			else
			{
				if (hangingClientTimer.Enabled)
				{
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Error, "stopping hang timer");
					hangingClientTimer.Stop();					
				}
			}
		}

		// this method is called when the hang timer dispatches its callback method
		private void OnHangTimeout(object sender, System.Timers.ElapsedEventArgs e)
		{
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);
			
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Error, "Hanging client timeout occurred");

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Error, "Signal client hang event");

			// The timer thread only sets the event; the drop itself happens on the event-loop
			// thread.
			SignalClientHang();			// signal the client hang event

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Must run on a thread other than the one blocked in Start. A second call finds the fields
		/// null and skips those steps.
		/// </summary>
		public void Stop()
		{
			// end the event loop of Start, and wait for it, before the events are closed
			procClientEvents = false;
			// This empty lock returns only after Start has left ProcClientEvents and released
			// eventsObject. If the loop is inside CloseAmzServer, that can take several seconds.
			lock(eventsObject) {}

			lock(syncObject)
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

				if (listeningThread != null && listeningThread.IsAlive == true)
				{
					listeningThread.Abort();
				}

				// Stopping the listener closes its socket, so a pending AcceptSocket throws and
				// the accept loop ends.
				if (listener != null)
				{
					listener.Stop();
					listener = null;
				}
				
				if (waitForExitEvent != null)
				{
					waitForExitEvent.Close();
					waitForExitEvent = null;
				}
				if (clientDropEvent != null)
				{
					clientDropEvent.Close();
					clientDropEvent = null;
				}
				if (clientJoinEvent != null)
				{
					clientJoinEvent.Close();
					clientJoinEvent = null;
				}
				if (clientTimeout != null)
				{
					clientTimeout.Close();
					clientTimeout = null;
				}
				if (clientHangEvent != null)
				{
					clientHangEvent.Close();
					clientHangEvent = null;
				}
				if (multipleClientTimer != null)
				{
					multipleClientTimer.Close();
					multipleClientTimer = null;
				}
				if (hangingClientTimer != null)
				{
					hangingClientTimer.Close();
					hangingClientTimer = null;
				}
				if (driverS != null)
				{
					driverS.Close();
					driverS = null;
				}
				if (driverA != null)
				{
					driverA.Close();
					driverA = null;
				}
				if (procAmzserver != null)
				{
					// Close only releases this object's handle on the process; AmzServer itself
					// keeps running.
					procAmzserver.Close();
					procAmzserver = null;
				}
			}

			// drop all connections left open
			DropAllConnections();

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		// drop all connections left open
		private void DropAllConnections()
		{
			// Exceptions are logged client by client, so each provider still gets OnDropConnection
			// after an earlier one throws. The drop signal below is raised even when no client was
			// connected.
			lock(syncObject)
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

				// drop all connections left open
				if (CurrentConnections > 0)
				{
					foreach(Object obj in clientConnList)
					{
						TcpServiceProvider client = obj as TcpServiceProvider;

						try
						{
							client.OnDropConnection();
						}
						catch (Exception ex)
						{
							DebugUtility.Logger.WriteException(System.Diagnostics.TraceLevel.Error, ex);
						}	
					}
					clientConnList.Clear();
				}
			}

			SignalDrop();

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		   
		/// <summary>
		/// Read without syncObject by the event loop, so the count can change right after it is
		/// read.
		/// </summary>
		internal int CurrentConnections
		{
			get
			{
				return clientConnList.Count;	
			}
		}

		/// <summary>
		/// The provider is told to drop before it is removed. A provider that is not in the list
		/// still gets OnDropConnection and a drop signal.
		/// </summary>
		internal void DropConnection(TcpServiceProvider serverservice)
		{
			lock (syncObject)
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

				serverservice.OnDropConnection();

				if (clientConnList.Contains(serverservice) == true)
				{
					clientConnList.Remove(serverservice);
				}
			}

			SignalDrop();	// set signal for a dropped client

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Runs on the accept thread under syncObject, so registration cannot interleave with
		/// DropConnection, DropAllConnections or the teardown in Stop. Example: with two providers
		/// listed, a third socket is closed and nothing is cloned.
		/// </summary>
		private void ConnectionReadyHandler(Socket client)
		{
			bool fEx = false;
			System.Exception err = null;
			TcpServiceProvider provider;

			lock (syncObject)
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

				try
				{
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "incoming connect request from client: {0}", client.RemoteEndPoint.ToString());

					if (clientConnList.Count >= MAX_CONNECTIONS)
					{
						client.Close();
						DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Max clients connected - denying");
					}
					else
					{
						// OnNewConnection ties the clone to this socket and to this server before
						// the clone is listed and counted.
						provider = (TcpServiceProvider)(serviceProvider.Clone());
						provider.OnNewConnection(client, this);

						clientConnList.Add(provider);

						// The accept step runs on the thread pool, so the accept thread can go
						// back to AcceptSocket at once.
						ThreadPool.QueueUserWorkItem(acceptConnectionCallback, provider);
					}
				}
				catch (SocketException e)
				{
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Warning, "Error accepting TCP connection");
	
					fEx = true;
					err = e;
				}
				catch (ObjectDisposedException e)
				{
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Listening canceled");
					fEx = true;
					err = e;
				}
				catch(Exception e)
				{
					DebugUtility.Logger.WriteException(System.Diagnostics.TraceLevel.Error, e);
					fEx = true;
					err = e;
				}
			}

			// This runs after the lock is released. Any failure closes this socket and then drops
			// every client, not only this one.
			if (fEx == true)
			{
				client.Close();
				HandleException(err);
			}

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Thread-pool entry for a new provider. The provider is given receiveDataCallback, so its
		/// reads complete in ReceivedDataReadyHandler.
		/// </summary>
		private void AcceptConnectionHandler(Object service)
		{
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			TcpServiceProvider client = service as TcpServiceProvider;
			
			try
			{
				client.OnAcceptConnection(receiveDataCallback);
			}
			catch(Exception ex)
			{
				DebugUtility.Logger.WriteException(System.Diagnostics.TraceLevel.Error, ex);
				HandleException(ex);
			}

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Completion callback for a provider's asynchronous read. AsyncState must be the provider
		/// itself, and OnReceiveData gets the callback again to continue reading. Any exception
		/// here, including one caused by a null state, drops all clients.
		/// </summary>
		private void ReceivedDataReadyHandler(IAsyncResult ar)
		{
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			TcpServiceProvider client = ar.AsyncState as TcpServiceProvider;

			try
			{
				client.OnReceiveData(ar, receiveDataCallback);			
			}
			catch(Exception ex)
			{
				DebugUtility.Logger.WriteException(System.Diagnostics.TraceLevel.Error, ex);
				HandleException(ex);
			}


			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// The kind of exception does not matter here: every error that reaches this method drops
		/// all clients.
		/// </summary>
		private void HandleException(System.Exception ex)
		{		
			// do some error logging and cleanup
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Error, "dropping all clients...");

			DropAllConnections();

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Called on the event-loop thread and serialized with connection handling by syncObject.
		/// </summary>
		internal void OnServerEvents(object sender, ServerEventArgs e)
		{
			lock (syncObject)
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

				if (e.NewClient == true) // signal for a new client
				{
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "new client");
					
					// Stopping the timer here means a client that returns within 3000 ms of the
					// last drop keeps AmzServer from being relaunched.
					if (multipleClientTimer.Enabled)
					{
                        DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "stop timer");
						multipleClientTimer.Stop();
					}

					// CloseAmzServer can wait about 4500 ms while syncObject is held, so new
					// connections and drops wait too.
					if (HmiEnabled && AmzServerRunning)
					{
						DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Amzserver is running");
						DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Shut it down...");
						CloseAmzServer();
					}
				}
				else // signal for a dropped client
				{
					// Example: the last client drops at t=0 and the timer starts. If no client
					// joins by t=3 s, clientTimeout is set and the loop acts on it.
					if (CurrentConnections == 0 && !AmzServerRunning)
					{
						DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "No clients and Amzserver isn't running");
						DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Starting timer...");
						multipleClientTimer.Start();																
					}
				}
			}

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Runs on a timer thread and only sets the event; the loop thread does the work after
		/// checking the count again.
		/// </summary>
		private void OnNewClientTimout(object sender, System.Timers.ElapsedEventArgs e)
		{
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Timeout occurred");

			SignalTimeout();

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Depth first: the WMI query finds children by ParentProcessID, and each child's whole
		/// tree is ended before this process is killed.
		/// </summary>
		private void KillProcessAndChildren(int pid)
		{
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			ManagementObjectSearcher mos = new ManagementObjectSearcher(
				"Select * From Win32_Process Where ParentProcessID="+pid); 
			ManagementObjectCollection moc = mos.Get(); 
			foreach (ManagementObject mo in moc) 
			{ 
				KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"])); 
				mo.Dispose();
			} 
			moc.Dispose();
			mos.Dispose();
			try 
			{ 
				Process proc = Process.GetProcessById(pid); 
				proc.Kill(); 
				proc.Close();
			} 
			catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) 
			{ 
				//Process already exited, before or after it was looked up. 
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Warning, "process already exited");
			}

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Closes politely first and then by force: WM_CLOSE with up to 3500 ms for the exit
		/// signal, then killing the launched process tree with up to 1000 ms more. Without a
		/// launched process the kill is skipped and the second wait times out.
		/// </summary>
		private void CloseAmzServer()
		{			
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			// Resetting before the message is sent keeps an earlier exit signal from being taken
			// for this one.
			waitForExitEvent.Reset();
			SendCloseMessageToAmzServer();
			if (!waitForExitEvent.WaitOne(WAIT_DELAY_TIME + 500, false))
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Warning, "No signal received after WM_CLOSE message");
			
				if (procAmzserver != null)
				{
					waitForExitEvent.Reset();
					KillProcessAndChildren(procAmzserver.Id);
				}
				if (!waitForExitEvent.WaitOne(500 + 500, false))
				{
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Warning, "No signal received after Kill...");
				}
				else
				{
					DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "signaled after Kill!");
				}
			}
			else
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "signaled after WM_CLOSE!");
			}

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		private void SendCloseMessageToAmzServer()
		{
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			IntPtr hwnd = User32.FindWindowByCaption(IntPtr.Zero, AMZSERVER_WINDOW_NAME);
			if (hwnd != IntPtr.Zero)
			{
				// SendMessage blocks until the window has handled WM_CLOSE. If no window has this
				// caption nothing is sent, and the caller's wait times out.
				User32.SendMessage(hwnd, User32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); 
			}

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// True when a window with the AmzServer caption exists or a process launched here has not
		/// exited. A copy started elsewhere counts only through its window.
		/// </summary>
		private bool   AmzServerRunning
		{
			get
			{
				if (procAmzserver == null)
				{
					return (User32.FindWindowByCaption(IntPtr.Zero, AMZSERVER_WINDOW_NAME) != IntPtr.Zero);
				}
				else 
				{
					return ((User32.FindWindowByCaption(IntPtr.Zero, AMZSERVER_WINDOW_NAME) != IntPtr.Zero) || !(procAmzserver.HasExited));
				}
			}
		}

		/// <summary>
		/// Raised on a thread-pool thread once a launched AmzServer exits; it wakes the wait in
		/// CloseAmzServer.
		/// </summary>
		private void OnAmzServerExit(object sender, System.EventArgs e)
		{
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			waitForExitEvent.Set();

			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Closes any running copy, found by window or by process, and releases the old handle
		/// before a new process is started.
		/// </summary>
		private void StartAmzServer()
		{						
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.ENTRY);

			// if it is already running, close it first
			if (AmzServerRunning)
			{
				CloseAmzServer();
			}

			// launch the amzserver app...
			if (procAmzserver != null)
			{
				procAmzserver.Close();
			}
			procAmzserver = new Process();

			procAmzserver.StartInfo.FileName = AMZSERVER_PROCESS_NAME;
			procAmzserver.StartInfo.WorkingDirectory = AMZSERVER_WORKDIR;
				
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Filename: \n{0}", procAmzserver.StartInfo.FileName);
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Info, "Work DIR: \n{0}", procAmzserver.StartInfo.WorkingDirectory);

			try
			{  
				// enable raising events because Process does not raise
				// events by default.
				procAmzserver.EnableRaisingEvents = true;

				// Register the event handler to receive events.
				procAmzserver.Exited += new EventHandler(this.OnAmzServerExit);
						
				// Start the process.
				procAmzserver.Start();
			}
			catch (Exception e)
			{
				DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Error, "Failed to start AMZSERVER.\nError message {0}.", e.Message);
				procAmzserver.Close();
				procAmzserver = null;	// not started: AmzServerRunning looks for its window alone
			}
			
			DebugUtility.Logger.Write(System.Diagnostics.TraceLevel.Verbose, DebugUtility.Logger.LogCategory.EXIT);
		}
	}

}
