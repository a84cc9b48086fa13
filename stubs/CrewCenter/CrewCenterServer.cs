// Stand-in for the virtual airline's crew-center web server, which can't be had here. It serves
// the routes the client calls (bootstrap, login, bid, live position, PIREP) on HttpListener,
// bound to 127.0.0.1, from its own data file (crewcenter.txt: the airline, pilots and bids).
// Filed PIREPs are written to files beside that data file. Any other route answers 404.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace EvneRio.CrewCenter
{
    public class CrewCenterServer
    {
        private readonly object syncRoot = new object();
        private readonly Dictionary<string, string[]> pilots = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> bids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, NameValueCollection> liveFlights = new Dictionary<string, NameValueCollection>(StringComparer.OrdinalIgnoreCase);
        private readonly string dataFolder;
        private string airlineName = "";
        private string airlineShortName = "";
        private int lastPirepId;
        private HttpListener listener;

        public CrewCenterServer(string dataFile)
        {
            dataFolder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            foreach (string line in File.ReadAllLines(dataFile, Encoding.UTF8))
            {
                string[] fields = line.Split('|');
                if (fields[0] == "airline" && fields.Length >= 3)
                {
                    airlineName = fields[1];
                    airlineShortName = fields[2];
                }
                else if (fields[0] == "pilot" && fields.Length >= 4)
                {
                    pilots[fields[1]] = fields;
                }
                else if (fields[0] == "bid" && fields.Length >= 11)
                {
                    bids[fields[1]] = string.Join("|", fields, 2, 9);
                }
            }
        }

        /// <summary>
        /// The pilot ids of the flights it tracks live.
        /// </summary>
        public ICollection<string> LiveFlightPilots
        {
            get
            {
                lock (syncRoot)
                {
                    return new List<string>(liveFlights.Keys);
                }
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: CrewCenter.exe PORT [DATA FILE]");
                Environment.Exit(2);
            }

            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crewcenter.txt");
            CrewCenterServer server = new CrewCenterServer(dataFile);
            server.Start(int.Parse(args[0], CultureInfo.InvariantCulture));
            Console.WriteLine("Crew center stand-in on http://127.0.0.1:" + args[0] + " with " + dataFile);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Start();
            Thread thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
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

                NameValueCollection form;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }

                string path = context.Request.Url.AbsolutePath;
                string reply;
                lock (syncRoot)
                {
                    reply = Handle(context.Request.HttpMethod, path, form);
                }

                Console.WriteLine(context.Request.HttpMethod + " " + path + " -> " + (reply == null ? "404" : reply.Split('\n')[0]));
                context.Response.StatusCode = reply == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes(reply ?? "Not found");
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private string Handle(string method, string path, NameValueCollection form)
        {
            if (method == "GET" && path == "/acars/bootstrap.php")
            {
                return "{\"status\":\"ok\",\"name\":\"" + EscapeJson(airlineName) + "\",\"shortName\":\"" + EscapeJson(airlineShortName) +
                    "\",\"login\":\"/acars/login.php\",\"getBid\":\"/acars/get_bid.php\",\"position\":\"/acars/position.php\",\"submitLog\":\"/acars/submit_log.php\"}";
            }

            if (method != "POST")
            {
                return null;
            }

            if (path == "/acars/login.php")
            {
                string[] pilot;
                if (!pilots.TryGetValue(form["pilot_id"] ?? "", out pilot) || pilot[2] != form["password"])
                {
                    return "ERROR|Invalid pilot ID or password.";
                }

                string token = Guid.NewGuid().ToString("N");
                sessions[token] = pilot[1];
                return "OK|" + token + "|" + pilot[1] + "|" + pilot[3];
            }

            if (path != "/acars/get_bid.php" && path != "/acars/position.php" && path != "/acars/submit_log.php")
            {
                return null;
            }

            string pilotId;
            if (!sessions.TryGetValue(form["auth_token"] ?? "", out pilotId))
            {
                return "ERROR|Invalid or expired auth token.";
            }

            if (path == "/acars/get_bid.php")
            {
                string bid;
                return bids.TryGetValue(pilotId, out bid) ? "OK|" + bid : "ERROR|No active bid found for pilot " + pilotId + ".";
            }

            if (path == "/acars/position.php")
            {
                if (form["action"] == "finish")
                {
                    liveFlights.Remove(pilotId);
                    return "OK|flight_removed|" + pilotId;
                }

                string pirepId = form["pirep_id"];
                if (string.IsNullOrWhiteSpace(pirepId))
                {
                    NameValueCollection live;
                    pirepId = liveFlights.TryGetValue(pilotId, out live) ? live["pirep_id"] : NextPirepId();
                }

                form["pirep_id"] = pirepId;
                liveFlights[pilotId] = form;
                return "OK|position_saved|pirep_id=" + pirepId;
            }

            string id = string.IsNullOrWhiteSpace(form["pirep_id"]) ? NextPirepId() : form["pirep_id"];
            string fileName = "pirep_" + id + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".txt";
            StringBuilder content = new StringBuilder();
            foreach (string key in form.AllKeys)
            {
                content.AppendLine(key + "=" + form[key]);
            }

            File.WriteAllText(Path.Combine(dataFolder, fileName), content.ToString(), Encoding.UTF8);
            liveFlights.Remove(pilotId);
            bids.Remove(pilotId);
            return "OK|pirep_submitted|" + id + "|" + fileName;
        }

        private string NextPirepId()
        {
            lastPirepId++;
            return lastPirepId.ToString(CultureInfo.InvariantCulture);
        }

        private static string EscapeJson(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
