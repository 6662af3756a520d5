using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace FlashPortal
{
    /// <summary>
    /// The bridge to the web client: one client at a time on a loopback port, every message UTF-8
    /// ending in a zero byte both ways. A message from the client names a public method of
    /// PortalManager with its arguments after colons ("SetPortalColor:255:0:0"); a string that
    /// the method returns is sent back.
    /// </summary>
    public class ConnectionManager
    {
        static ConnectionManager mUniqueInstance;

        private readonly object mClientLock = new object();
        private TcpClient mClient;
        private TcpListener mListener;

        public static ConnectionManager GetInstance()
        {
            lock (typeof(ConnectionManager))
            {
                if (mUniqueInstance == null)
                {
                    mUniqueInstance = new ConnectionManager();
                }
                return mUniqueInstance;
            }
        }

        /// <summary>
        /// Listens on the port set in FlashPortal.exe.config (appSettings "Port").
        /// </summary>
        public void Start()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(ConnectionManager).Assembly.Location);
            int port = int.Parse(config.AppSettings.Settings["Port"].Value, CultureInfo.InvariantCulture);
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
            Thread listenThread = new Thread(Listen);
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client = mListener.AcceptTcpClient();
                lock (mClientLock)
                {
                    mClient = client;
                }
                Receive(client.GetStream());
                lock (mClientLock)
                {
                    mClient = null;
                }
                client.Close();
            }
        }

        private void Receive(Stream stream)
        {
            List<byte> message = new List<byte>();
            byte[] buffer = new byte[1024];
            int count;
            try
            {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (buffer[i] != 0)
                        {
                            message.Add(buffer[i]);
                            continue;
                        }
                        Handle(Encoding.UTF8.GetString(message.ToArray()));
                        message.Clear();
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }

        private void Handle(String message)
        {
            String[] parts = message.Split(':');
            MethodInfo method = typeof(PortalManager).GetMethod(parts[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            ParameterInfo[] parameters = method == null ? null : method.GetParameters();
            if (parameters == null || parameters.Length != parts.Length - 1)
            {
                Helpers.Debug("Client", "Unknown request: " + message);
                return;
            }

            try
            {
                object[] arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    arguments[i] = Convert.ChangeType(parts[i + 1], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                }
                String reply = method.Invoke(PortalManager.GetInstance(), arguments) as String;
                if (reply != null)
                {
                    SendData(reply);
                }
            }
            catch (Exception e)
            {
                // A bad argument or a failed request leaves the bridge running for the next one.
                Helpers.Debug("Client", message + ": " + e);
            }
        }

        /// <summary>
        /// Sends text to the client, when one is connected.
        /// </summary>
        public void SendData(String text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text + "\0");
            lock (mClientLock)
            {
                if (mClient == null)
                {
                    return;
                }
                try
                {
                    mClient.GetStream().Write(data, 0, data.Length);
                }
                catch (IOException)
                {
                    // The client went away; Listen takes the next one.
                }
            }
        }
    }
}
