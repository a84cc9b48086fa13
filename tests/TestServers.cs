using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvneRio.CrewCenter;

namespace EvneRio.Tests
{
    /// <summary>
    /// Starts the crew-center stand-in on a free port, on a copy of its data file in a fresh
    /// folder, and points the client's profile at it as the login screen does.
    /// </summary>
    public sealed class CrewCenter : IDisposable
    {
        public readonly CrewCenterServer Server;
        public readonly string Url;
        public readonly string DataFolder;

        public CrewCenter()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "crewcenter-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            string dataFile = Path.Combine(DataFolder, "crewcenter.txt");
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(CrewCenter).Assembly.Location), "crewcenter.txt"), dataFile);

            int port = FreePort();
            Server = new CrewCenterServer(dataFile);
            Server.Start(port);
            Url = "http://127.0.0.1:" + port;
            VaProfileManager.UseProfile(VaProfile.CreateDefault());
            VaProfileManager.ReloadFromUrl(Url);
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// A controller logged in as the pilot with the bid, with that bid imported.
        /// </summary>
        public AcarsFlightController LoggedInWithBid()
        {
            AcarsFlightController controller = new AcarsFlightController();
            controller.Login("BSV001", "bluesky");
            controller.ImportBid();
            return controller;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// A test's own server answering set paths with set replies, for replies the stand-in never gives.
    /// </summary>
    public sealed class ReplyServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, string> Replies = new Dictionary<string, string>();
        public readonly string Url;

        public ReplyServer()
        {
            Url = "http://127.0.0.1:" + CrewCenter.FreePort();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string reply;
                context.Response.StatusCode = Replies.TryGetValue(context.Request.Url.AbsolutePath, out reply) ? 200 : 404;
                byte[] body = Encoding.UTF8.GetBytes(reply ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
