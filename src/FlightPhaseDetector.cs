/*
 * Infers the phase of a flight, from parked before departure through block in at the destination,
 * by passing successive telemetry snapshots through a state machine. ProcessTelemetry is called
 * once per snapshot. It first updates the peak AGL and the last vertical speeds seen, then runs
 * the ground, takeoff and climb checks inline, and finally hands off to ProcessDescent,
 * ProcessApproachAndFinal and ProcessLanding in that order, so one snapshot can advance several
 * phases. Every transition goes through ChangePhase, which ignores repeats, stamps the start of
 * Landing and TaxiIn with snapshot time, and raises PhaseChanged. ForceCloseOnGround steps a
 * flight that ended on the ground through its remaining phases, and FlightPhaseText turns a phase
 * into display text.
 */
using System;

namespace EvneRio
{
    public class FlightPhaseDetector
    {
        /// <summary>
        /// Starts at NotStarted, and only ChangePhase assigns it, so every change of phase raises
        /// PhaseChanged.
        /// </summary>
        private FlightPhase currentPhase = FlightPhase.NotStarted;
        private TelemetrySnapshot? previousSnapshot;

        // Máxima altitud AGL observada durante el vuelo.
        // Se usa para no marcar falso "arribo" cuando todavía no hubo ascenso real.
        private double maxAltitudeAglFeet = 0;

        /// <summary>
        /// Set once the aircraft is seen airborne above 25 kt, or when a takeoff is detected by
        /// leaving the ground. Descent, Approach, Final and Landing all require it, so a Takeoff
        /// entered only from a fast ground roll cannot reach Landing until the aircraft actually
        /// lifts off.
        /// </summary>
        private bool flightWentAirborne = false;

        /// <summary>
        /// These hold the latest vertical speeds, kept as touchdown-rate sources for
        /// GetBestTouchdownRate. This one takes any airborne sample above 25 kt. The next takes
        /// airborne samples below 1000 ft AGL sinking faster than 20 fpm, and the third takes
        /// airborne samples sinking faster than 50 fpm. No method here clears them, so each keeps
        /// its last qualifying value.
        /// </summary>
        private double lastAirborneVerticalSpeedFpm = 0;
        private double lastApproachVerticalSpeedFpm = 0;
        private double lastDescentVerticalSpeedFpm = 0;

        // Descenso sostenido
        private int descentCandidateSamples = 0;
        /// <summary>
        /// Start time and MSL altitude of the current run of qualifying descent samples. A null
        /// start means no run is pending.
        /// </summary>
        private DateTime? descentCandidateStartedUtc = null;
        private double descentCandidateStartAltitudeFeet = 0;

        // Timestamp de inicio de fases terminales, para que los delays usen el tiempo del snapshot
        // en lugar de DateTime.UtcNow.
        private DateTime? landingPhaseStartedUtc = null;
        private DateTime? taxiInPhaseStartedUtc = null;

        /// <summary>
        /// Raised synchronously by ChangePhase after CurrentPhase already holds the new phase, once
        /// per real transition. A single snapshot can raise it several times in a row.
        /// </summary>
        public event EventHandler<FlightPhaseChangedEventArgs>? PhaseChanged;

        public FlightPhase CurrentPhase => currentPhase;

        /// <summary>
        /// Null snapshots are ignored without touching any state. The peak AGL update comes first,
        /// so every check in this call already sees the current sample.
        /// </summary>
        public void ProcessTelemetry(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
                return;

            if (snapshot.AltitudeAboveGroundFeet > maxAltitudeAglFeet)
                maxAltitudeAglFeet = snapshot.AltitudeAboveGroundFeet;

            double verticalSpeed = snapshot.VerticalSpeedFeetPerMinute;

            // Incluir AGL < 12 ft como "en tierra" aunque !OnGround
            bool isOnGroundReliable = snapshot.IsOnGround || snapshot.AltitudeAboveGroundFeet < 12;

            // En el aire solo si no estamos en tierra y AGL > 12 ft.
            bool isAirborne = !isOnGroundReliable && snapshot.AltitudeAboveGroundFeet > 12;

            // At exactly 12 ft AGL with the on-ground flag clear, a sample counts as neither on
            // ground nor airborne, so both the ground checks and the airborne checks skip it.
            if (isAirborne && snapshot.GroundSpeedKnots > 25)
            {
                flightWentAirborne = true;
                lastAirborneVerticalSpeedFpm = verticalSpeed;
            }

            if (isAirborne && verticalSpeed < -50)
                lastDescentVerticalSpeedFpm = verticalSpeed;

            // Example: airborne at 800 ft AGL and -600 fpm updates both the descent and the
            // approach values, while at 1500 ft only the descent value changes.
            if (isAirborne &&
                snapshot.AltitudeAboveGroundFeet < 1000 &&
                verticalSpeed < -20)
            {
                lastApproachVerticalSpeedFpm = verticalSpeed;
            }

            // Si todavía estamos en preliminar.
            if (currentPhase == FlightPhase.NotStarted)
            {
                // From NotStarted only Takeoff or Boarding can be entered, and this branch always
                // returns, so any later checks see the new phase only on the next snapshot.
                bool takeoffRoll = IsTakeoffRoll(snapshot);

                // A takeoff is tested before the parked check, so a session that starts already
                // rolling fast or flying skips Boarding, BlockOff and TaxiOut.
                if ((isAirborne && snapshot.GroundSpeedKnots > 30) || takeoffRoll)
                {
                    if (isAirborne)
                        flightWentAirborne = true;

                    ChangePhase(
                        FlightPhase.Takeoff,
                        snapshot,
                        isAirborne
                            ? "Takeoff detected: aircraft is airborne."
                            : "Takeoff roll detected.");

                    previousSnapshot = snapshot;
                    return;
                }

                // Boarding: en tierra con freno de estacionamiento puesto.
                if (isOnGroundReliable && snapshot.ParkingBrakeSet)
                {
                    ChangePhase(
                        FlightPhase.Boarding,
                        snapshot,
                        "Aircraft parked on ground with parking brake set.");
                }

                previousSnapshot = snapshot;
                return;
            }

            // Boarding -> Block Off: freno liberado y la aeronave empieza a moverse.
            if (currentPhase == FlightPhase.Boarding)
            {
                // These are sequential ifs rather than else-ifs. A snapshot above 5 kt with the
                // brake off can therefore go Boarding, BlockOff and TaxiOut in one call, each with
                // its own event, and then be tested for takeoff as well.
                if (isOnGroundReliable &&
                    !snapshot.ParkingBrakeSet &&
                    snapshot.GroundSpeedKnots > 1)
                {
                    ChangePhase(
                        FlightPhase.BlockOff,
                        snapshot,
                        "Parking brake released and aircraft started moving.");
                }
            }

            // Block Off -> Taxi Out
            if (currentPhase == FlightPhase.BlockOff)
            {
                if (isOnGroundReliable && snapshot.GroundSpeedKnots > 5)
                {
                    ChangePhase(
                        FlightPhase.TaxiOut,
                        snapshot,
                        "Taxi out detected.");
                }
            }

            // Taxi Out / Block Off / Boarding -> Takeoff
            // También se puede despegar directamente desde Boarding o Block Off.
            if (currentPhase == FlightPhase.Boarding ||
                currentPhase == FlightPhase.BlockOff ||
                currentPhase == FlightPhase.TaxiOut)
            {
                // Not being reliably on ground already implies at least 12 ft AGL, so the 10 ft
                // test never decides on its own. The 30 kt floor and the ground check are what
                // count here.
                bool takeoffByMovement = snapshot.GroundSpeedKnots > 30 &&
                                         snapshot.AltitudeAboveGroundFeet > 10 &&
                                         !isOnGroundReliable;

                bool takeoffRoll = IsTakeoffRoll(snapshot);

                if (takeoffByMovement || takeoffRoll)
                {
                    if (takeoffByMovement)
                        flightWentAirborne = true;

                    ChangePhase(
                        FlightPhase.Takeoff,
                        snapshot,
                        takeoffByMovement
                            ? "Takeoff detected: aircraft left the ground."
                            : "Takeoff roll detected.");
                }
            }

            // Takeoff -> Climb
            if (currentPhase == FlightPhase.Takeoff)
            {
                // Either cue is enough. A climb rate above 150 fpm lets a Takeoff entered through
                // IsTakeoffRoll's vertical-speed test move straight to Climb on the same snapshot.
                if (snapshot.AltitudeAboveGroundFeet > 80 ||
                    verticalSpeed > 150)
                {
                    ChangePhase(
                        FlightPhase.Climb,
                        snapshot,
                        "Climb detected.");
                }
            }

            // Climb -> Cruise
            if (currentPhase == FlightPhase.Climb)
            {
                // Cruise needs more than 5000 ft AGL and a vertical speed within ±400 fpm. A
                // flight that never gets that high stays in Climb until the descent or landing
                // checks move it on.
                if (snapshot.AltitudeAboveGroundFeet > 5000 &&
                    Math.Abs(verticalSpeed) < 400)
                {
                    ChangePhase(
                        FlightPhase.Cruise,
                        snapshot,
                        "Altitude stabilized. Cruise detected.");
                }
            }

            // The order matters. ProcessDescent can set Descent, which ProcessApproachAndFinal may
            // turn into Approach or Final in the same call, and landing is checked last using the
            // ground test computed above.
            ProcessDescent(snapshot, isAirborne, verticalSpeed);
            ProcessApproachAndFinal(snapshot, isAirborne, verticalSpeed);
            ProcessLanding(snapshot, isOnGroundReliable);

            previousSnapshot = snapshot;
        }

        /// <summary>
        /// Example: 75 kt at 0 fpm with 5° pitch qualifies, but the same at 3° pitch, or without
        /// attitude data, does not. Below 70 kt nothing qualifies.
        /// </summary>
        private bool IsTakeoffRoll(TelemetrySnapshot snapshot)
        {
            // Este caso rescata vuelos donde la velocidad vertical sale 0.0, pero la aeronave ya está acelerando
            // y empieza a rotar/despegar. Sin esto, la app puede quedarse clavada en Boarding o BlockOff.
            return snapshot.GroundSpeedKnots >= 70 &&
                   (snapshot.VerticalSpeedFeetPerMinute > 150 ||
                    (snapshot.AttitudeDataAvailable && snapshot.PitchDegrees >= 4));
        }

        /// <summary>
        /// Tracks a run of strong-descent samples while in Takeoff, Climb or Cruise, and switches
        /// to Descent once the run is long enough in time or in altitude lost. Outside those phases
        /// the pending run is dropped on every call.
        /// </summary>
        private void ProcessDescent(TelemetrySnapshot snapshot, bool isAirborne, double verticalSpeed)
        {
            if (currentPhase != FlightPhase.Takeoff &&
                currentPhase != FlightPhase.Climb &&
                currentPhase != FlightPhase.Cruise)
            {
                ResetDescentCandidate();
                return;
            }

            // El descenso solo se habilita en vuelo y si ya alcanzamos
            // una altitud sustancial desde despegue.
            //
            // Umbrales:
            //   - maxAltitudeAglFeet > 3000 ft desde despegue
            //   - vs <= -500 fpm (descenso consistente)
            if (!(flightWentAirborne &&
                isAirborne &&
                maxAltitudeAglFeet > 3000 &&
                verticalSpeed <= -500))
            {
                // Reset del contador de candidatos cuando la condición no se cumple,
                // para que un dip puntual no arme Descent espurio.
                if (Math.Abs(verticalSpeed) < 250 || verticalSpeed > -200)
                    ResetDescentCandidate();
                // A failing reading of -250 fpm or steeper, such as -300, keeps the pending run
                // but adds no sample. A reading of -220, or any climb, clears the run.
                return;
            }

            // The first qualifying sample only opens the run with a count of one, so it can never
            // trigger Descent by itself.
            if (!descentCandidateStartedUtc.HasValue)
            {
                descentCandidateStartedUtc = snapshot.TimestampUtc;
                descentCandidateStartAltitudeFeet = snapshot.AltitudeFeet;
                descentCandidateSamples = 1;
                return;
            }

            descentCandidateSamples++;

            double elapsedSeconds =
                (snapshot.TimestampUtc - descentCandidateStartedUtc.Value).TotalSeconds;

            // This uses MSL altitude rather than AGL, so terrain rising or falling under the
            // aircraft does not change the total.
            double altitudeLostFeet =
                descentCandidateStartAltitudeFeet - snapshot.AltitudeFeet;

            bool descendByTime =
                elapsedSeconds >= 45 &&
                descentCandidateSamples >= 8;

            // Example: at one sample every 10 s and -1500 fpm, the sixth sample comes 50 s and
            // 1250 ft after the start. Six samples fail the time rule's eight, but they meet the
            // altitude rule's 1200 ft, so Descent fires there.
            bool descendByAltitude =
                altitudeLostFeet >= 1200 &&
                descentCandidateSamples >= 6;

            if (descendByTime || descendByAltitude)
            {
                ChangePhase(
                    FlightPhase.Descent,
                    snapshot,
                    "Sustained descent detected.");

                // Clearing the run here keeps stale start values from carrying over. Once the
                // phase is Descent, the first branch of this method also resets the run on every
                // later call.
                ResetDescentCandidate();
            }
        }

        /// <summary>
        /// Handles the arrival side of the flight, acting only on airborne samples after a real
        /// liftoff.
        /// </summary>
        private void ProcessApproachAndFinal(TelemetrySnapshot snapshot, bool isAirborne, double verticalSpeed)
        {
            // Sin vuelo real arrancado, no inferir descenso/aproximación/final.
            if (!flightWentAirborne || !isAirborne)
                return;

            if (currentPhase == FlightPhase.Climb || currentPhase == FlightPhase.Cruise)
            {
                // Exigir un ascenso real previo (>3000 ft AGL visto en la sesión)
                // antes de inferir el descenso por perfil de llegada.
                if (maxAltitudeAglFeet > 3000 &&
                    snapshot.AltitudeAboveGroundFeet <= 3000 &&
                    snapshot.GroundSpeedKnots > 60 &&
                    verticalSpeed <= -300)
                {
                    // Example: after peaking at 9000 ft AGL, a sample at 2800 ft, 180 kt and -700
                    // fpm goes from Cruise to Descent here, even if the sustained-run rule never
                    // fired.
                    ChangePhase(
                        FlightPhase.Descent,
                        snapshot,
                        "Descent inferred on arrival profile.");
                    // Returning stops this call from also moving to Approach or Final, which wait
                    // for the next snapshot.
                    return;
                }
            }

            if (currentPhase == FlightPhase.Descent)
            {
                // A Descent set earlier in this same call by ProcessDescent can become Approach
                // here, when below 4000 ft AGL, above 60 kt and sinking at least 100 fpm.
                if (snapshot.AltitudeAboveGroundFeet <= 4000 &&
                    snapshot.GroundSpeedKnots > 60 &&
                    verticalSpeed <= -100)
                {
                    ChangePhase(
                        FlightPhase.Approach,
                        snapshot,
                        "Approach detected below 4,000 ft AGL.");
                }
            }

            // Final can be reached straight from Descent, skipping Approach, when the lower limits
            // hold and gear and flaps allow it.
            if (currentPhase == FlightPhase.Approach ||
                currentPhase == FlightPhase.Descent)
            {
                if (snapshot.AltitudeAboveGroundFeet <= 1200 &&
                    snapshot.GroundSpeedKnots > 55 &&
                    verticalSpeed <= -50 &&
                    IsLandingConfigured(snapshot))
                {
                    ChangePhase(
                        FlightPhase.Final,
                        snapshot,
                        "Final approach detected.");
                }
            }
        }

        /// <summary>
        /// Example: gear at 100% with flaps at 0% blocks Final, while flaps at 10%, or no flaps
        /// data at all, lets it through.
        /// </summary>
        private bool IsLandingConfigured(TelemetrySnapshot snapshot)
        {
            // Si gear / flaps no reportan estado, no debe bloquear Final/Landing.
            bool gearReady = !snapshot.GearDataAvailable || snapshot.GearPercent >= 90;
            bool flapsReady = !snapshot.FlapsDataAvailable || snapshot.FlapsPercent >= 5;

            return gearReady && flapsReady;
        }

        /// <summary>
        /// Handles touchdown and the two ground steps after it, measuring the dwell delays in
        /// snapshot time.
        /// </summary>
        private void ProcessLanding(TelemetrySnapshot snapshot, bool isOnGroundReliable)
        {
            // Usa `isOnGroundReliable` (incluye AGL < 12 ft) en lugar de snapshot.IsOnGround.
            if (currentPhase == FlightPhase.Takeoff ||
                currentPhase == FlightPhase.Climb ||
                currentPhase == FlightPhase.Cruise ||
                currentPhase == FlightPhase.Descent ||
                currentPhase == FlightPhase.Approach ||
                currentPhase == FlightPhase.Final)
            {
                // Any airborne phase, Takeoff included, goes to Landing on the first reliable
                // ground sample once the flight has been airborne and peaked above 30 ft AGL. The
                // return keeps that same snapshot from also starting TaxiIn.
                if (flightWentAirborne &&
                    maxAltitudeAglFeet > 30 &&
                    isOnGroundReliable)
                {
                    // The rate comes from values stored before this snapshot. A reliable-ground
                    // sample is never airborne, so its own vertical speed was not recorded.
                    double landingRate = GetBestTouchdownRate();

                    ChangePhase(
                        FlightPhase.Landing,
                        snapshot,
                        $"Touchdown detected. Landing rate: {landingRate:F0} fpm.",
                        landingRate);
                    return;
                }
            }

            // Usar landingPhaseStartedUtc + snapshot.TimestampUtc en lugar de DateTime.UtcNow.
            if (currentPhase == FlightPhase.Landing)
            {
                // Returns zero if no start was recorded. Snapshot time is compared against it, so
                // delayed or replayed telemetry keeps its own clock.
                double secondsInLanding = SecondsSince(landingPhaseStartedUtc, snapshot);

                // Delay basado en el tiempo del snapshot:
                // - Exigir al menos 20 s desde que landing comenzó, O
                // - GS descendió a <= 25 kt
                bool deceleratedToSlow = snapshot.GroundSpeedKnots >= 0 &&
                                         snapshot.GroundSpeedKnots <= 45;
                // Speed must be 0 to 45 kt, and either 20 s have passed since touchdown or speed
                // is at most 25 kt. Example: 15 s after touchdown at 30 kt stays in Landing, while
                // 22 kt, or 40 kt after 25 s, moves to TaxiIn.
                bool hasMinimumDwell = secondsInLanding >= 20 ||
                                       snapshot.GroundSpeedKnots <= 25;

                if (isOnGroundReliable && deceleratedToSlow && hasMinimumDwell)
                {
                    ChangePhase(
                        FlightPhase.TaxiIn,
                        snapshot,
                        "Taxi in detected.");
                }
            }

            // TaxiIn -> BlockIn exige parking brake puesto, GS < 5 kt y al menos 10 s en TaxiIn.
            if (currentPhase == FlightPhase.TaxiIn)
            {
                // Example: parked with the brake set at 2 kt only 6 s after entering TaxiIn keeps
                // waiting, while the same at 12 s gives BlockIn.
                double secondsInTaxiIn = SecondsSince(taxiInPhaseStartedUtc, snapshot);

                if (isOnGroundReliable &&
                    snapshot.ParkingBrakeSet &&
                    snapshot.GroundSpeedKnots < 5 &&
                    secondsInTaxiIn >= 10)
                {
                    ChangePhase(
                        FlightPhase.BlockIn,
                        snapshot,
                        "Parking brake set at destination. Block in detected.");
                }
            }
        }

        /// <summary>
        /// Returns the run to "none pending". The null start is what ProcessDescent tests to open a
        /// new run.
        /// </summary>
        private void ResetDescentCandidate()
        {
            descentCandidateSamples = 0;
            descentCandidateStartedUtc = null;
            descentCandidateStartAltitudeFeet = 0;
        }

        /// <summary>
        /// Moves a flight that is on the ground through each remaining phase in order, so every
        /// step raises its own event. It uses a looser 15 ft AGL ground test than the 12 ft in
        /// ProcessTelemetry, and it does nothing while airborne or for a session that never flew.
        /// </summary>
        public void ForceCloseOnGround(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
                return;

            // Usar AGL < 15 ft como indicación de "en tierra"
            // incluso cuando el flag ON GROUND no lo indica.
            bool isOnGroundReliable = snapshot.IsOnGround || snapshot.AltitudeAboveGroundFeet < 15;

            if (!isOnGroundReliable)
                return;

            // Solo cerrar si hubo vuelo: flightWentAirborne, maxAglFeet > 30
            // o la fase actual ya es de vuelo.
            bool hasFlownDistance =
                flightWentAirborne ||
                maxAltitudeAglFeet > 30 ||
                currentPhase == FlightPhase.Takeoff ||
                currentPhase == FlightPhase.Climb ||
                currentPhase == FlightPhase.Cruise ||
                currentPhase == FlightPhase.Descent ||
                currentPhase == FlightPhase.Approach ||
                currentPhase == FlightPhase.Final;

            if (!hasFlownDistance)
                return;

            // Example: called in Cruise with the brake set at 0 kt, this raises Descent, Landing,
            // TaxiIn and BlockIn in turn. Without the brake set, it stops at TaxiIn.
            if (currentPhase == FlightPhase.Takeoff ||
                currentPhase == FlightPhase.Climb ||
                currentPhase == FlightPhase.Cruise)
            {
                ChangePhase(
                    FlightPhase.Descent,
                    snapshot,
                    "Descent inferred at flight end.");
            }

            if (currentPhase == FlightPhase.Descent ||
                currentPhase == FlightPhase.Approach ||
                currentPhase == FlightPhase.Final ||
                currentPhase == FlightPhase.Takeoff ||
                currentPhase == FlightPhase.Climb ||
                currentPhase == FlightPhase.Cruise)
            {
                double landingRate = GetBestTouchdownRate();

                ChangePhase(
                    FlightPhase.Landing,
                    snapshot,
                    $"Touchdown inferred at flight end. Landing rate: {landingRate:F0} fpm.",
                    landingRate);
            }

            // Landing goes to TaxiIn here without the speed and dwell checks that ProcessLanding
            // applies.
            if (currentPhase == FlightPhase.Landing)
            {
                ChangePhase(
                    FlightPhase.TaxiIn,
                    snapshot,
                    "Taxi in inferred at flight end.");
            }

            if (currentPhase == FlightPhase.TaxiIn ||
                currentPhase == FlightPhase.Landing)
            {
                if (snapshot.ParkingBrakeSet && snapshot.GroundSpeedKnots < 5)
                {
                    ChangePhase(
                        FlightPhase.BlockIn,
                        snapshot,
                        "Block in inferred at flight end.");
                }
            }
        }

        /// <summary>
        /// Picks the first stored rate whose magnitude exceeds 1 fpm, in the order approach,
        /// descent, airborne, and clamps a positive value to 0 so the result is never a climb.
        /// Example: approach -180 with descent -900 gives -180, all three near zero gives 0, and
        /// only an airborne +200 gives 0.
        /// </summary>
        private double GetBestTouchdownRate()
        {
            double landingRate = 0;

            // Preferir la VS de aproximación (< 1000 ft AGL), luego la de descenso
            // y por último la última VS en el aire antes de 0.
            if (Math.Abs(lastApproachVerticalSpeedFpm) > 1)
                landingRate = lastApproachVerticalSpeedFpm;
            else if (Math.Abs(lastDescentVerticalSpeedFpm) > 1)
                landingRate = lastDescentVerticalSpeedFpm;
            else if (Math.Abs(lastAirborneVerticalSpeedFpm) > 1)
                landingRate = lastAirborneVerticalSpeedFpm;

            if (landingRate > 0)
                landingRate = 0;

            return landingRate;
        }

        /// <summary>
        /// Devuelve el timestamp UTC del snapshot,
        /// cayendo a DateTime.UtcNow si el snapshot no trae timestamp válido.
        /// </summary>
        private DateTime GetSnapshotTimeUtc(TelemetrySnapshot snapshot)
        {
            if (snapshot == null || snapshot.TimestampUtc == DateTime.MinValue)
                return DateTime.UtcNow;

            return snapshot.TimestampUtc;
        }

        /// <summary>
        /// Calcula cuántos segundos han pasado desde un timestamp de referencia.
        /// </summary>
        private double SecondsSince(DateTime? sinceUtc, TelemetrySnapshot snapshot)
        {
            // Both a missing start and a snapshot older than the start give 0 seconds, so dwell
            // checks keep waiting.
            if (!sinceUtc.HasValue)
                return 0;

            double elapsed = (GetSnapshotTimeUtc(snapshot) - sinceUtc.Value).TotalSeconds;
            return elapsed < 0 ? 0 : elapsed;
        }

        private void ChangePhase(
            FlightPhase newPhase,
            TelemetrySnapshot snapshot,
            string reason,
            double landingRateFpm = 0)
        {
            // Repeated requests for the current phase are dropped, so callers can ask every
            // snapshot without duplicate events and without moving the Landing or TaxiIn start
            // times.
            if (currentPhase == newPhase)
                return;

            FlightPhase oldPhase = currentPhase;
            currentPhase = newPhase;

            // Capturar el inicio de cada fase terminal (snapshot.TimestampUtc).
            DateTime snapshotTime = GetSnapshotTimeUtc(snapshot);

            if (newPhase == FlightPhase.Landing)
                landingPhaseStartedUtc = snapshotTime;

            if (newPhase == FlightPhase.TaxiIn)
                taxiInPhaseStartedUtc = snapshotTime;

            // Handlers run after the state is updated, so CurrentPhase read from a handler is
            // already the new phase. The landing rate is 0 for every transition except Landing.
            PhaseChanged?.Invoke(
                this,
                new FlightPhaseChangedEventArgs(
                    oldPhase,
                    newPhase,
                    snapshot,
                    reason,
                    landingRateFpm));
        }
    }

    /// <summary>
    /// Maps each phase to a spaced display label, falling back to the enum name for any value not
    /// listed.
    /// </summary>
    public static class FlightPhaseText
    {
        public static string Format(FlightPhase phase)
        {
            return phase switch
            {
                // Preliminar.
                FlightPhase.NotStarted => "Not Started",
                FlightPhase.Boarding => "Boarding",
                FlightPhase.BlockOff => "Block Off",
                FlightPhase.TaxiOut => "Taxi Out",

                // Vuelo.
                FlightPhase.Takeoff => "Takeoff",
                FlightPhase.Climb => "Climb",
                FlightPhase.Cruise => "Cruise",
                FlightPhase.Descent => "Descent",
                FlightPhase.Approach => "Approach",
                FlightPhase.Final => "Final",
                FlightPhase.Landing => "Landing",

                // Terminal.
                FlightPhase.TaxiIn => "Taxi In",
                FlightPhase.BlockIn => "Block In",
                FlightPhase.Finished => "Finished",

                _ => phase.ToString()
            };
        }
    }
}
