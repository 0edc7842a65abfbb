/*
 * Runs a TCP command server on a background thread, bound to ZenmeTecConstants.localHostIP on port
 * 13031, and starts one receive thread for each accepted connection. Run starts the listener
 * thread and then sets the running flag. RunServer binds, waits for that flag, raises
 * OnServerStarted and enters its accept loop. Outgoing text is terminated with '~', ASCII-encoded
 * and written to the most recently accepted socket. Incoming bytes are split on '~' and each piece
 * is raised through OnMessageReceived. Stop clears the flag and closes the current client socket.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ZenmeTec;
using ZenmeTec.Client;
 
using static ZenmeTec.Utils.Cypher;

namespace EvteMex
{
    public class CommandServer
    {
        private Thread tcpListenerThread;
        const int PORT = 13031;
        /// <summary>
        /// Set by Run after the thread starts. RunServer polls it before accepting, and the accept
        /// loop tests it again after each Accept returns.
        /// </summary>
        private bool tcpListenerRunning;
        /// <summary>
        /// Written by the accept thread on each connection and read by Send and Stop from other
        /// threads.
        /// </summary>
        private Socket clientSocket;

        public bool Running { get { return tcpListenerRunning; } }

        public bool IsClientConnected
        {
            get
            {
                // False before any client has connected and once the socket reports it is no
                // longer connected.
                return clientSocket != null && clientSocket.Connected;
            }
        }


        public delegate void ServerStarted();
        public event ServerStarted OnServerStarted;

        public delegate void ServerError();
        public event ServerError OnServerError;

        public delegate void ClientConnected(IPAddress clientAddress);
        public event ClientConnected OnClientConnected;

        public delegate void dStringMessageReceived(string message);
        public event dStringMessageReceived OnMessageReceived;

        public void Run()
        {
            Logger.Debug("Launching Command server...");
            tcpListenerThread = new Thread(RunServer);
            // A background thread does not keep the process alive on exit.
            tcpListenerThread.IsBackground = true;
            tcpListenerThread.Start();
            tcpListenerRunning = true;
        }
        public void Stop()
        {
            Logger.Debug("Stopping Command server...");
            tcpListenerRunning = false;
            // Only the client socket is closed here. Its receive thread then leaves its loop
            // through a SocketException or through Connected becoming false.
            if (IsClientConnected)
            {
                clientSocket.Close();
            }
        }
        /// <summary>
        /// Sends data to the connected client SDK.
        /// </summary>
        /// <param name="message">Byte array representing data to be sent.</param>
        /// <returns>True if data is sent successfully; otherwise, false.</returns>
        public bool Send(byte[] message)
        {
            // Read once so that both checks and the Send use the same socket, even if a new
            // connection replaces clientSocket in between.
            var client = clientSocket;
            if(client == null)
            {
                return false;
            }

            if (!client.Connected)
            {
                return false;
            }

            try
            {
                client.Send(message);
                return true;
            }
            catch (Exception ex)
            {
                // A failed send is logged and reported as false instead of being thrown to the
                // caller.
                Logger.Error(" " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        public bool Send(string message)
        {
            // The '~' delimiter is added only when it is missing: "PING" is sent as "PING~", while
            // "PING~" is sent unchanged.
            if (!message.EndsWith('~'.ToString()))
            {
                message += '~';
            }
            return Send(Encoding.ASCII.GetBytes(message));
        }

        public bool Send(IQuateLinMessage message)
        {
            // The message is serialized twice, once for the log and once for sending. Because of
            // the trailing '~', the string overload does not add a second one.
            Logger.Verbose(MessageSerializer.Serialize(message) + '~');
            return Send(MessageSerializer.Serialize(message) + '~');
        }

        private void RunServer()
        {
            // Raises the priority of the whole process as well as of this thread.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            Socket serverSocket;
            try
            {
                IPEndPoint listenPoint = new IPEndPoint(IPAddress.Parse(ZenmeTecConstants.localHostIP), PORT);
                Logger.Debug(string.Format("Command server listening at {0}", listenPoint));
                serverSocket = new Socket(listenPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                serverSocket.Bind(listenPoint);
                // A backlog of 1 pending connection.
                serverSocket.Listen(1);
            }
            catch (Exception)
            {
                Logger.Error("Error opening port " + PORT + ". Please check your firewall settings and restart.");
                // If binding fails, the thread ends without entering the accept loop and
                // OnServerStarted is never raised.
                OnServerError?.Invoke();
                return;
            }

            // Bind and Listen can finish before Run sets the flag, so this waits in 100 ms steps.
            while (!tcpListenerRunning)
            {
                Thread.Sleep(100);
            }
            if (OnServerStarted != null)
            {
                OnServerStarted();
            }

            // Each accepted connection replaces clientSocket, so Send always targets the newest
            // client; each receive thread reads the socket it was started with.
            while (tcpListenerRunning)
            {
                try
                {
                    // Blocks until a client connects.
                    clientSocket = serverSocket.Accept();
                    // A timeout of 0 means blocking calls wait without limit.
                    clientSocket.ReceiveTimeout = 0;
                    clientSocket.SendTimeout = 0;
                    IPAddress remoteAddress = IPAddress.Parse(((IPEndPoint)clientSocket.RemoteEndPoint).Address.ToString());

                    Logger.Debug(string.Format("Client sdk connected (ip: {0})", remoteAddress));
                    OnClientConnected?.Invoke(remoteAddress);

                    // The socket is passed as the thread argument, so the receive thread keeps its
                    // own connection.
                    new Thread(ReceiveThread).Start(clientSocket);
                }
                catch (Exception ex)
                {
                    // Accept errors are logged and the loop goes on to the next Accept.
                    Logger.Error(ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

        void ReceiveThread(object socket)
        {
            Socket client = (Socket)socket;
            // Each Receive is split on its own, so a message spread over two reads, or one longer
            // than 1024 bytes, is raised as two fragments.
            byte[] buffer = new byte[1024];
            bool terminateReceiveThread = false;
            // Reads the socket of its own connection, also after another client connected.
            while (!terminateReceiveThread && client.Connected)
            {
                try
                {
                    var received = client.Receive(buffer);

                    // Receive returns 0 when the peer has closed the connection. The current pass
                    // still runs, and then the loop ends.
                    terminateReceiveThread = received == 0 ? true : false;

                    // A trailing '~' leaves an empty last element: "A~B~" raises "A", "B" and "".
                    // A 0-byte read raises a single empty string.
                    var receivedMessageArray = Encoding.ASCII.GetString(buffer, 0, received).Split('~');
                    foreach (var receivedMessage in receivedMessageArray)
                    {                        
                        Logger.Verbose("[FROM CLIENT] " + receivedMessage);

                        OnMessageReceived?.Invoke(receivedMessage);

                    }

                }
                catch (SocketException)
                {
                    // A SocketException ends this thread. Any other exception is logged and the
                    // loop reads again.
                    terminateReceiveThread = true;
                }
                catch (Exception ex)
                {
                    Logger.Error("Error on socket connection: " + ex.Message + "\n" + ex.StackTrace);
                }
            }

            Logger.Error("Connection with client sdk closed");
        }

    }
}
