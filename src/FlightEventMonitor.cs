/*
 * Turns a stream of telemetry samples into operational log entries by comparing each sample with
 * the one before it. ProcessTelemetry stores the first sample only as a baseline. Each later call
 * runs a fixed sequence of checks that append INFO entries for control or state changes and
 * WARNING or CRITICAL entries for questionable handling. Per-instance fields carry state between
 * calls: the previous sample, an airborne latch, the lowest fuel seen, the last airborne vertical
 * speed, and one-shot flags that suppress repeats. Callers must feed samples in time order to a
 * single instance.
 */
using System;
using System.Collections.Generic;

namespace EvneRio
{
    public class FlightEventMonitor
    {
        /// <summary>
        /// Baseline for every change check; replaced by the current sample at the end of each
        /// non-null call.
        /// </summary>
        private TelemetrySnapshot previous;

        /// <summary>
        /// One-shot flags: nothing in this class clears them, so each related warning or event
        /// fires at most once for the life of the instance.
        /// </summary>
        private bool rotationLogged;
        private bool fuelIncreaseLogged;
        private bool taxiSpeedWarningLogged;
        private bool overspeedBelow10000WarningLogged;
        private bool beaconWarningLogged;
        private bool excessiveBankWarningLogged;
        private bool touchdownWarningLogged;
        /// <summary>
        /// Latched true the first time a sample is off the ground and more than 20 ft above it; the
        /// touchdown checks need it.
        /// </summary>
        private bool flightWentAirborne;

        /// <summary>
        /// Minimum positive fuel weight seen so far; the fuel-increase check compares the current
        /// sample against it.
        /// </summary>
        private double lowestFuelPounds;
        /// <summary>
        /// Vertical speed of the last sample taken above 20 ft AGL, used as the landing rate at
        /// touchdown. Samples below that height do not update it.
        /// </summary>
        private double lastAirborneVerticalSpeedFpm;

        public List<FlightOperationalEvent> ProcessTelemetry(TelemetrySnapshot snapshot, string phaseText)
        {
            List<FlightOperationalEvent> events = new List<FlightOperationalEvent>();

            if (snapshot == null)
            {
                return events;
            }

            // The first sample only seeds the baseline and fuel minimum; no check can run without
            // a previous sample.
            if (previous == null)
            {
                previous = snapshot;
                lowestFuelPounds = snapshot.FuelWeightPounds;
                return events;
            }

            if (!snapshot.IsOnGround && snapshot.AltitudeAboveGroundFeet > 20)
            {
                flightWentAirborne = true;
                lastAirborneVerticalSpeedFpm = snapshot.VerticalSpeedFeetPerMinute;
            }

            // The checks run in this fixed order, and that order becomes the order of the returned
            // entries.
            CheckParkingBrake(snapshot, phaseText, events);
            CheckEngines(snapshot, phaseText, events);
            CheckFlaps(snapshot, phaseText, events);
            CheckGear(snapshot, phaseText, events);
            CheckLights(snapshot, phaseText, events);
            CheckSpoilers(snapshot, phaseText, events);
            CheckAutopilot(snapshot, phaseText, events);
            CheckSimulatorState(snapshot, phaseText, events);
            CheckRotation(snapshot, phaseText, events);
            CheckFuelIncrease(snapshot, phaseText, events);
            CheckOperationalWarnings(snapshot, phaseText, events);
            CheckTouchdownWarnings(snapshot, phaseText, events);

            // The fuel minimum is updated after CheckFuelIncrease, so the current sample is
            // compared only against earlier ones. Zero or negative fuel readings never lower the
            // minimum.
            if (snapshot.FuelWeightPounds > 0)
            {
                if (lowestFuelPounds <= 0 || snapshot.FuelWeightPounds < lowestFuelPounds)
                {
                    lowestFuelPounds = snapshot.FuelWeightPounds;
                }
            }

            previous = snapshot;
            return events;
        }

        private void CheckParkingBrake(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            // Logs only on a transition, so a brake held set produces a single entry.
            if (previous.ParkingBrakeSet == snapshot.ParkingBrakeSet)
            {
                return;
            }

            Add(events, snapshot, phaseText,
                "Parking brake " + (snapshot.ParkingBrakeSet ? "SET" : "RELEASED") + FormatAt(snapshot));
        }

        private void CheckEngines(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            // Each of the four engines is compared separately, so two engines starting in one
            // sample give two entries.
            CheckEngine(events, snapshot, phaseText, 1, previous.Engine1Running, snapshot.Engine1Running);
            CheckEngine(events, snapshot, phaseText, 2, previous.Engine2Running, snapshot.Engine2Running);
            CheckEngine(events, snapshot, phaseText, 3, previous.Engine3Running, snapshot.Engine3Running);
            CheckEngine(events, snapshot, phaseText, 4, previous.Engine4Running, snapshot.Engine4Running);
        }

        private void CheckEngine(List<FlightOperationalEvent> events, TelemetrySnapshot snapshot, string phaseText,
            int engineNumber, bool oldState, bool newState)
        {
            if (oldState == newState)
            {
                return;
            }

            Add(events, snapshot, phaseText,
                "Engine " + engineNumber + " " + (newState ? "STARTED" : "SHUT DOWN") + FormatAt(snapshot));
        }

        private void CheckFlaps(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            // Both samples must carry flaps data, or the first valid sample after a gap would be
            // logged as a change.
            if (!snapshot.FlapsDataAvailable || !previous.FlapsDataAvailable)
            {
                return;
            }

            bool handleChanged = snapshot.FlapsHandleIndex != previous.FlapsHandleIndex;
            // A handle detent change always logs. Otherwise the position must move by at least 4
            // percent: 10 to 13 is ignored, while 10 to 15 logs.
            bool positionChanged = Math.Abs(snapshot.FlapsPercent - previous.FlapsPercent) >= 4.0;

            if (!handleChanged && !positionChanged)
            {
                return;
            }

            Add(events, snapshot, phaseText,
                "Flaps set to " + snapshot.FlapsStatusText + FormatAt(snapshot));
        }

        private void CheckGear(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            if (!snapshot.GearDataAvailable || !previous.GearDataAvailable)
            {
                return;
            }

            string oldCategory = GetGearCategory(previous);
            string newCategory = GetGearCategory(snapshot);

            if (oldCategory == newCategory)
            {
                return;
            }

            Add(events, snapshot, phaseText,
                "Landing gear " + newCategory + FormatAt(snapshot));
        }

        /// <summary>
        /// 95 or more counts as DOWN, 5 or less as UP, and anything between as IN TRANSIT. A
        /// retraction from 100 to 0 over several samples therefore logs IN TRANSIT and then UP,
        /// while a move from 0 to 3 logs nothing.
        /// </summary>
        private string GetGearCategory(TelemetrySnapshot snapshot)
        {
            if (snapshot.GearPercent >= 95)
            {
                return "DOWN";
            }

            if (snapshot.GearPercent <= 5)
            {
                return "UP";
            }

            return "IN TRANSIT";
        }

        private void CheckLights(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            if (!snapshot.LightsDataAvailable || !previous.LightsDataAvailable)
            {
                return;
            }

            CheckLight(events, snapshot, phaseText, "Beacon lights", previous.BeaconLightOn, snapshot.BeaconLightOn);
            CheckLight(events, snapshot, phaseText, "Navigation lights", previous.NavigationLightOn, snapshot.NavigationLightOn);
            CheckLight(events, snapshot, phaseText, "Strobe lights", previous.StrobeLightOn, snapshot.StrobeLightOn);
            CheckLight(events, snapshot, phaseText, "Taxi lights", previous.TaxiLightOn, snapshot.TaxiLightOn);
            CheckLight(events, snapshot, phaseText, "Landing lights", previous.LandingLightOn, snapshot.LandingLightOn);
            CheckLight(events, snapshot, phaseText, "Logo lights", previous.LogoLightOn, snapshot.LogoLightOn);
            CheckLight(events, snapshot, phaseText, "Wing lights", previous.WingLightOn, snapshot.WingLightOn);
        }

        private void CheckLight(List<FlightOperationalEvent> events, TelemetrySnapshot snapshot, string phaseText,
            string label, bool oldState, bool newState)
        {
            if (oldState == newState)
            {
                return;
            }

            Add(events, snapshot, phaseText,
                label + " " + (newState ? "ON" : "OFF") + FormatAt(snapshot));
        }

        private void CheckSpoilers(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            if (!snapshot.SpoilersDataAvailable || !previous.SpoilersDataAvailable)
            {
                return;
            }

            double delta = Math.Abs(snapshot.SpoilersPercent - previous.SpoilersPercent);

            // The change is measured per sample, so spoilers moving 10 percent per sample never
            // log even after a full extension; a jump from 0 to 25 logs.
            if (delta < 20.0)
            {
                return;
            }

            Add(events, snapshot, phaseText,
                "Spoilers set to " + snapshot.SpoilersPercent.ToString("F0") + "%" + FormatAt(snapshot));
        }

        private void CheckAutopilot(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            if (!snapshot.AutopilotDataAvailable || !previous.AutopilotDataAvailable)
            {
                return;
            }

            if (snapshot.AutopilotMasterOn == previous.AutopilotMasterOn)
            {
                return;
            }

            Add(events, snapshot, phaseText,
                "Autopilot " + (snapshot.AutopilotMasterOn ? "ON" : "OFF") + FormatAt(snapshot));
        }

        private void CheckSimulatorState(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            if (!snapshot.SimulatorStateDataAvailable || !previous.SimulatorStateDataAvailable)
            {
                return;
            }

            if (snapshot.SimulatorPaused != previous.SimulatorPaused)
            {
                string message = "Simulator " + (snapshot.SimulatorPaused ? "PAUSED" : "RESUMED") + FormatAt(snapshot);

                // Pausing is a WARNING; resuming is logged as plain information.
                if (snapshot.SimulatorPaused)
                {
                    AddWarning(events, snapshot, phaseText, message, "WARNING");
                }
                else
                {
                    Add(events, snapshot, phaseText, message);
                }
            }

            if (snapshot.SlewModeActive != previous.SlewModeActive)
            {
                string message = "Slew mode " + (snapshot.SlewModeActive ? "ACTIVE" : "OFF") + FormatAt(snapshot);

                // Entering slew mode is CRITICAL; leaving it is plain information.
                if (snapshot.SlewModeActive)
                {
                    AddWarning(events, snapshot, phaseText, message, "CRITICAL");
                }
                else
                {
                    Add(events, snapshot, phaseText, message);
                }
            }
        }

        private void CheckRotation(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            if (rotationLogged || !snapshot.AttitudeDataAvailable)
            {
                return;
            }

            bool wasOnGround = previous.IsOnGround;
            // Requires the previous sample on the ground, ground speed of at least 80 kt, height
            // below 120 ft AGL and at least 6 degrees of pitch in the current sample. Once logged,
            // rotation is never checked again.
            bool rotationIndicated =
                wasOnGround
                && snapshot.GroundSpeedKnots >= 80
                && snapshot.AltitudeAboveGroundFeet < 120
                && snapshot.PitchDegrees >= 6.0;

            if (!rotationIndicated)
            {
                return;
            }

            rotationLogged = true;

            Add(events, snapshot, phaseText,
                "Rotation detected: pitch " + snapshot.PitchDegrees.ToString("F1")
                + "°, speed " + snapshot.GroundSpeedKnots.ToString("F0")
                + " kt, altitude " + snapshot.AltitudeFeet.ToString("F0") + " ft");
        }

        private void CheckFuelIncrease(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            if (fuelIncreaseLogged)
            {
                return;
            }

            if (lowestFuelPounds <= 0 || snapshot.FuelWeightPounds <= 0)
            {
                return;
            }

            // Triggers only above the minimum plus 250 lb: with a minimum of 5000, 5250 does not
            // trigger and 5251 does.
            if (snapshot.FuelWeightPounds > lowestFuelPounds + 250.0)
            {
                fuelIncreaseLogged = true;

                AddWarning(events, snapshot, phaseText,
                    "Fuel increase detected during tracking" + FormatAt(snapshot),
                    "CRITICAL");
            }
        }

        private void CheckOperationalWarnings(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            // Substring match, so any phase text containing "Taxi" in any case counts.
            bool isTaxiPhase = !string.IsNullOrWhiteSpace(phaseText)
                && phaseText.IndexOf("Taxi", StringComparison.OrdinalIgnoreCase) >= 0;

            // Because && binds tighter than ||, the pitch test and the three-part brake, engine
            // and acceleration test are each a single alternative. For example, at 48 kt in a taxi
            // phase with no pitch, no climb and the brake set in the previous sample, this is
            // false and the taxi warning fires. With the brake already released, an engine running
            // and the previous speed 38 kt, 48 exceeds 46, so it is true and the warning is
            // suppressed.
            bool likelyTakeoff =
                snapshot.GroundSpeedKnots >= 45
                && (string.Equals(phaseText, "Takeoff", StringComparison.OrdinalIgnoreCase)
                    || snapshot.GroundSpeedKnots >= 55
                    || snapshot.VerticalSpeedFeetPerMinute > 100
                    || snapshot.AttitudeDataAvailable && snapshot.PitchDegrees >= 2.0
                    || !previous.ParkingBrakeSet
                       && snapshot.AnyEngineRunning
                       && snapshot.GroundSpeedKnots > previous.GroundSpeedKnots + 8);

            // Only ground speeds strictly between 40 and 55 kt can warn; at 55 kt or more,
            // likelyTakeoff is already true.
            if (!taxiSpeedWarningLogged
                && isTaxiPhase
                && snapshot.IsOnGround
                && snapshot.GroundSpeedKnots > 40.0
                && snapshot.GroundSpeedKnots < 55.0
                && !likelyTakeoff)
            {
                taxiSpeedWarningLogged = true;

                AddWarning(events, snapshot, phaseText,
                    "Taxi speed exceeded 40 kt" + FormatAt(snapshot),
                    "WARNING");
            }

            // Uses OperationalAirspeedKnots and indicated altitude, not height above ground.
            if (!overspeedBelow10000WarningLogged
                && !snapshot.IsOnGround
                && snapshot.AltitudeFeet < 10000
                && snapshot.OperationalAirspeedKnots > 260.0)
            {
                overspeedBelow10000WarningLogged = true;

                AddWarning(events, snapshot, phaseText,
                    "IAS above 260 kt below 10,000 ft" + FormatAt(snapshot),
                    "WARNING");
            }

            // Fires on any sample with lights data and a running engine, not just on a change, so
            // it can fire on the very first compared sample.
            if (!beaconWarningLogged
                && snapshot.LightsDataAvailable
                && snapshot.AnyEngineRunning
                && !snapshot.BeaconLightOn)
            {
                beaconWarningLogged = true;

                AddWarning(events, snapshot, phaseText,
                    "Beacon lights OFF while engine is running" + FormatAt(snapshot),
                    "WARNING");
            }

            if (!excessiveBankWarningLogged
                && snapshot.AttitudeDataAvailable
                && !snapshot.IsOnGround
                && Math.Abs(snapshot.BankDegrees) > 35.0)
            {
                excessiveBankWarningLogged = true;

                AddWarning(events, snapshot, phaseText,
                    "Bank angle exceeded 35°" + FormatAt(snapshot),
                    "WARNING");
            }
        }

        private void CheckTouchdownWarnings(TelemetrySnapshot snapshot, string phaseText, List<FlightOperationalEvent> events)
        {
            if (touchdownWarningLogged)
            {
                return;
            }

            // Fires only on the air-to-ground transition after the aircraft has been airborne;
            // ground-only sessions never reach the checks below.
            if (!flightWentAirborne || previous.IsOnGround || !snapshot.IsOnGround)
            {
                return;
            }

            // Latched before evaluating, so this transition is judged once even if none of the
            // conditions below warn.
            touchdownWarningLogged = true;

            if (snapshot.GearDataAvailable && snapshot.GearPercent < 95.0)
            {
                AddWarning(events, snapshot, phaseText,
                    "Landing detected with gear not fully down" + FormatAt(snapshot),
                    "CRITICAL");
            }

            if (snapshot.FlapsDataAvailable && snapshot.FlapsPercent < 10.0)
            {
                AddWarning(events, snapshot, phaseText,
                    "Landing detected with little or no flaps" + FormatAt(snapshot),
                    "WARNING");
            }

            // Uses the last airborne sample rather than the touchdown sample: a value of -700
            // warns, while -600 does not.
            if (lastAirborneVerticalSpeedFpm < -650)
            {
                AddWarning(events, snapshot, phaseText,
                    "Hard landing suspected: vertical speed " + lastAirborneVerticalSpeedFpm.ToString("F0") + " fpm",
                    "WARNING");
            }

            if (snapshot.AttitudeDataAvailable && snapshot.PitchDegrees < -1.0)
            {
                AddWarning(events, snapshot, phaseText,
                    "Touchdown pitch below normal: " + snapshot.PitchDegrees.ToString("F1") + "°",
                    "WARNING");
            }
        }

        private string FormatAt(TelemetrySnapshot snapshot)
        {
            // Pitch is appended only when attitude data exists. For example, GS 12.4, IAS 0,
            // altitude 350 and pitch 1.23 give " at GS 12 kt / IAS 0 kt / 350 ft, pitch 1.2°",
            // formatted with the current culture.
            string attitudeText = snapshot.AttitudeDataAvailable
                ? ", pitch " + snapshot.PitchDegrees.ToString("F1") + "°"
                : "";

            return " at GS " + snapshot.GroundSpeedKnots.ToString("F0")
                + " kt / IAS " + snapshot.OperationalAirspeedKnots.ToString("F0")
                + " kt / " + snapshot.AltitudeFeet.ToString("F0") + " ft"
                + attitudeText;
        }

        private void Add(List<FlightOperationalEvent> events, TelemetrySnapshot snapshot, string phaseText, string message)
        {
            events.Add(CreateEvent(snapshot, phaseText, message, false, "INFO"));
        }

        private void AddWarning(List<FlightOperationalEvent> events, TelemetrySnapshot snapshot, string phaseText,
            string message, string severity)
        {
            // The severity is repeated in the message text, e.g. "WARNING: Taxi speed exceeded 40
            // kt at ...".
            events.Add(CreateEvent(snapshot, phaseText, severity + ": " + message, true, severity));
        }

        private FlightOperationalEvent CreateEvent(TelemetrySnapshot snapshot, string phaseText,
            string message, bool isWarning, string severity)
        {
            // IndicatedAirspeedKnots is filled from OperationalAirspeedKnots. Pitch and bank are
            // copied even when the sample has no attitude data.
            return new FlightOperationalEvent
            {
                TimestampUtc = snapshot.TimestampUtc,
                Message = message,
                PhaseText = phaseText,
                IsWarning = isWarning,
                Severity = severity,
                Latitude = snapshot.Latitude,
                Longitude = snapshot.Longitude,
                AltitudeFeet = snapshot.AltitudeFeet,
                AltitudeAboveGroundFeet = snapshot.AltitudeAboveGroundFeet,
                GroundSpeedKnots = snapshot.GroundSpeedKnots,
                IndicatedAirspeedKnots = snapshot.OperationalAirspeedKnots,
                VerticalSpeedFeetPerMinute = snapshot.VerticalSpeedFeetPerMinute,
                PitchDegrees = snapshot.PitchDegrees,
                BankDegrees = snapshot.BankDegrees
            };
        }
    }
}
