// Stand-in for X-Plane with its bridge plugin, which can't be had here. It flies one normal
// flight of a few minutes and sends the aircraft's state four times a second as UDP packets, in
// the extended 35-field format XPlaneBridgeConnector reads, to 127.0.0.1:49090. It waits parked
// with the parking brake set for the seconds given on its command line, then starts, taxis, takes
// off, climbs, cruises, descends, lands, taxis in and parks; after that it keeps sending the
// parked state until it is stopped.
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvneRio.XPlaneBridge
{
    public static class XPlaneBridge
    {
        private const double Tick = 0.25;
        private const double GroundElevationFeet = 374.0;

        private static double latitude = 38.7742;
        private static double longitude = -9.1342;
        private static double heading = 30.0;
        private static double groundSpeed;
        private static double verticalSpeed;
        private static double altitudeAgl;
        private static double fuel = 12000.0;
        private static double flaps;
        private static int flapsHandle;
        private static double gear = 100.0;
        private static double pitch;
        private static double spoilers;
        private static bool brake = true;
        private static bool engines;
        private static bool beacon;
        private static bool nav = true;
        private static bool strobe;
        private static bool taxiLight;
        private static bool landingLight;
        private static bool autopilot;
        private static string stage = "";
        private static double stageSeconds;

        public static void Main(string[] args)
        {
            double wait = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 30.0;
            using (UdpClient udp = new UdpClient())
            {
                int sequence = 0;
                for (double time = 0.0; ; time += Tick)
                {
                    Fly(time - wait, wait);
                    byte[] packet = Encoding.UTF8.GetBytes(BuildPacket(++sequence));
                    udp.Send(packet, packet.Length, "127.0.0.1", 49090);
                    Thread.Sleep((int)(Tick * 1000));
                }
            }
        }

        /// <summary>
        /// Sets the aircraft's state for the given seconds since the wait ended, then moves it
        /// along its heading at its ground speed and its vertical speed.
        /// </summary>
        private static void Fly(double t, double wait)
        {
            if (t < 0)
            {
                Stage("parked with the parking brake set, waiting " + wait.ToString(CultureInfo.InvariantCulture) + " s");
            }
            else if (t < 10)
            {
                Stage("beacon on, engines starting");
                beacon = true;
                engines = t >= 3;
            }
            else if (t < 25)
            {
                Stage("brake released, pushback");
                brake = false;
                groundSpeed = 3;
            }
            else if (t < 75)
            {
                Stage("taxi out");
                taxiLight = true;
                flaps = 25;
                flapsHandle = 1;
                groundSpeed = Approach(groundSpeed, 15, 2);
            }
            else if (t < 110 && altitudeAgl <= 0)
            {
                Stage("takeoff roll");
                landingLight = true;
                strobe = true;
                taxiLight = false;
                groundSpeed = Approach(groundSpeed, 160, 4.5);
                pitch = groundSpeed >= 145 ? 8 : 0;
                verticalSpeed = groundSpeed >= 150 ? 2000 : 0;
            }
            else if (altitudeAgl < 6000 && t < 260)
            {
                Stage("climb");
                groundSpeed = Approach(groundSpeed, 250, 2);
                verticalSpeed = 3000;
                pitch = 6;
                gear = altitudeAgl > 100 ? Approach(gear, 0, 12) : gear;
                flaps = altitudeAgl > 1500 ? Approach(flaps, 0, 5) : flaps;
                flapsHandle = flaps > 0 ? 1 : 0;
                autopilot = altitudeAgl > 1500;
            }
            else if (t < 260)
            {
                Stage("cruise");
                verticalSpeed = 0;
                pitch = 2;
            }
            else if (altitudeAgl > 4000)
            {
                Stage("descent");
                verticalSpeed = -1800;
                pitch = -1;
            }
            else if (altitudeAgl > 1500)
            {
                Stage("approach");
                groundSpeed = Approach(groundSpeed, 170, 2);
                verticalSpeed = -2000;
                gear = altitudeAgl < 2500 ? Approach(gear, 100, 12) : gear;
                flaps = altitudeAgl < 2200 ? Approach(flaps, 50, 5) : flaps;
                flapsHandle = flaps > 0 ? 2 : 0;
                autopilot = false;
            }
            else if (altitudeAgl > 60)
            {
                Stage("final");
                groundSpeed = Approach(groundSpeed, 140, 2);
                verticalSpeed = -900;
                pitch = 2;
            }
            else if (altitudeAgl > 0)
            {
                Stage("flare");
                verticalSpeed = -200;
                pitch = 4;
            }
            else if (groundSpeed > 20)
            {
                Stage("touchdown and rollout");
                verticalSpeed = 0;
                pitch = 0;
                spoilers = 100;
                groundSpeed = Approach(groundSpeed, 20, 5);
            }
            else if (stage != "parked" && !(stage == "taxi in" && Countdown(35)))
            {
                Stage("taxi in");
                spoilers = 0;
                landingLight = false;
                strobe = false;
                taxiLight = true;
                flaps = 0;
                flapsHandle = 0;
                groundSpeed = 15;
            }
            else
            {
                Stage("parked");
                groundSpeed = 0;
                brake = true;
                taxiLight = false;
                engines = !Countdown(5) && engines;
                beacon = engines;
            }

            double step = groundSpeed * Tick / 3600.0 / 60.0;
            double track = (stage == "brake released, pushback" ? heading + 180 : heading) * Math.PI / 180.0;
            latitude += step * Math.Cos(track);
            longitude += step * Math.Sin(track) / Math.Cos(latitude * Math.PI / 180.0);
            altitudeAgl = Math.Max(0.0, altitudeAgl + verticalSpeed * Tick / 60.0);
            fuel -= engines ? 2.0 * Tick : 0.0;
        }

        private static void Stage(string name)
        {
            if (stage != name)
            {
                stage = name;
                stageSeconds = 0;
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + name);
            }

            stageSeconds += Tick;
        }

        /// <summary>
        /// True once the current stage has lasted the given seconds.
        /// </summary>
        private static bool Countdown(double seconds)
        {
            return stageSeconds >= seconds;
        }

        private static double Approach(double value, double target, double perSecond)
        {
            double step = perSecond * Tick;
            return Math.Abs(target - value) <= step ? target : value + Math.Sign(target - value) * step;
        }

        private static string BuildPacket(int sequence)
        {
            object[] fields =
            {
                "EVACARS", "1", sequence, latitude, longitude, GroundElevationFeet + altitudeAgl, altitudeAgl,
                groundSpeed, verticalSpeed, heading, fuel, altitudeAgl <= 0, brake, engines, engines, false, false,
                flaps, flapsHandle, gear, pitch, 0.0, spoilers, beacon, nav, strobe, taxiLight, landingLight,
                false, false, autopilot, false, false, "Airbus A320neo %7C CFM", "Blue Sky Virtual CS-BSV"
            };

            StringBuilder packet = new StringBuilder();
            foreach (object field in fields)
            {
                if (packet.Length > 0)
                {
                    packet.Append('|');
                }

                if (field is bool)
                {
                    packet.Append((bool)field ? "1" : "0");
                }
                else
                {
                    packet.Append(Convert.ToString(field, CultureInfo.InvariantCulture));
                }
            }

            return packet.ToString();
        }
    }
}
