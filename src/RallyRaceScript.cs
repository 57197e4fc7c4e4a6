/*
 * Runs a point-to-point rally time trial as a game script. The player drives into one of two
 * registration zones, presses Enter, waits through a five-second frozen countdown, then passes an
 * ordered list of checkpoints to a finish zone. OnTick is the per-frame state machine over the
 * Idle, Countdown and Racing phases: it draws zones, overlays and subtitles and advances
 * checkpoints, while the key handlers only start a race or time the hold-to-retire key. Finished
 * runs are appended as text lines to a records file, and every best-time lookup re-reads and
 * parses that file. A short-lived cache keeps the registration panel from reading it every frame.
 * Map blips are swapped as the phase changes, and leaving the vehicle, retiring or finishing all
 * drop back to Idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Screen = GTA.UI.Screen;
using System.Windows.Forms;

namespace Rally
{
    /// <summary>
    /// One instance drives one race at a time. _phase and the stopwatches below are the only record
    /// of progress, so every exit path (finish, retire, leaving the vehicle) resets them together.
    /// </summary>
    public class RallyRaceScript : Script
    {
        /// <summary>
        /// Route in MountainRally1 driving order. It is not modified after the constructor;
        /// ConfigureEventRoute copies it, and reverses the copy for rally 2, into
        /// _activeCheckpoints.
        /// </summary>
        private readonly List<Vector3> _baseCheckpoints;

        private readonly Vector3 _rally1RegPos = new Vector3(1232.444f, -283.1679f, 71.4158f);
        private readonly float _rally1RegHeading = 274.927f;

        private readonly Vector3 _rally2RegPos = new Vector3(1505.074f, 771.238f, 76.8182f);
        private readonly float _rally2RegHeading = 117.6729f;

        /// <summary>
        /// Start and finish of MountainRally1. MountainRally2 swaps them, starting at the forward
        /// finish and ending at the forward start.
        /// </summary>
        private readonly Vector3 _forwardStartPos = new Vector3(1274.442f, -278.0524f, 80.6878f);
        private readonly float _forwardStartHeading = 270.692f;

        private readonly Vector3 _forwardFinishPos = new Vector3(1494.407f, 779.6018f, 77.0897f);
        private readonly float _forwardFinishHeading = 143.4222f;

        /// <summary>
        /// Stopwatches double as flags: OnTick tests IsRunning on the retire, sweep, cache and GO
        /// banner timers, so Reset (stop and zero) is used to switch a feature off. Only _raceTimer
        /// is stopped with Stop, so the final time stays readable.
        /// </summary>
        private readonly Stopwatch _raceTimer = new Stopwatch();
        private readonly Stopwatch _startTimer = new Stopwatch();
        private readonly Stopwatch _retireHoldTimer = new Stopwatch();
        private readonly Stopwatch _npcSweepTimer = new Stopwatch();
        private readonly Stopwatch _recordCacheTimer = new Stopwatch();
        private readonly Stopwatch _recordPopupTimer = new Stopwatch();
        private readonly Stopwatch _goBannerTimer = new Stopwatch();

        /// <summary>
        /// Set once in the constructor; every read and append uses this one path.
        /// </summary>
        private readonly string _recordsFilePath;

        /// <summary>
        /// Chosen by StartSingleEventCountdown and read by ConfigureEventRoute, the finish code and
        /// TeleportToReturnRegistration.
        /// </summary>
        private RallyEventType _activeEvent = RallyEventType.MountainRally1;
        private RallyPhase _phase = RallyPhase.Idle;

        /// <summary>
        /// Filled by ConfigureEventRoute for the chosen event; meaningful only after a countdown
        /// has started.
        /// </summary>
        private Vector3 _activeStartPos;
        private float _activeStartHeading;
        private Vector3 _activeFinishPos;
        private List<Vector3> _activeCheckpoints = new List<Vector3>();

        /// <summary>
        /// Index into _activeCheckpoints of the next checkpoint to reach. When it equals Count,
        /// only the finish remains.
        /// </summary>
        private int _currentCheckpointIndex = 0;
        /// <summary>
        /// Last countdown digit that beeped. Starting at 6, one above the first digit shown, makes
        /// the first frame of a countdown beep.
        /// </summary>
        private int _lastCountdownNumber = 6;
        /// <summary>
        /// Previous frame's in-vehicle state, so OnTick acts only on the transition into or out of
        /// a vehicle.
        /// </summary>
        private bool _wasInVehicle = false;

        /// <summary>
        /// Handles to the blips now on the map. A null or non-existing handle means none is shown,
        /// and the Set methods delete the old blip before creating another.
        /// </summary>
        private Blip _rally1RegBlip;
        private Blip _rally2RegBlip;
        private Blip _activeRaceBlip;

        /// <summary>
        /// Panel text produced by RefreshRecordCache. _cachedEventType and _cachedVehicleName
        /// record which event and car it was computed for, so OnTick can tell when it is stale.
        /// </summary>
        private string _cachedTrackBestText = "--:--.--";
        private string _cachedCarBestText = "None";
        private string _cachedVehicleName = "Unknown";
        private RallyEventType _cachedEventType = RallyEventType.MountainRally1;

        /// <summary>
        /// Record popup content. EvaluateAndTriggerNewRecordPopup fills it, and DrawRecordPopup
        /// draws it every frame for 5 s while _showRecordPopup is true.
        /// </summary>
        private bool _showRecordPopup = false;
        private string _popupBadgeText = "";
        private string _popupTitleText = "";
        private string _popupTimeText = "";
        private string _popupDetailText = "";

        public RallyRaceScript()
        {
            // Local record file storage in the user's documents folder
            string documentsDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string recordsFolder = Path.Combine(documentsDir, "GTA5_Rally_Records");
            // CreateDirectory does nothing if the folder already exists, so every start of the
            // script can call it.
            Directory.CreateDirectory(recordsFolder);
            _recordsFilePath = Path.Combine(recordsFolder, "rally_records.txt");

            // Twenty-nine checkpoints, listed in MountainRally1 order.
            _baseCheckpoints = new List<Vector3>
            {
                new Vector3(1308.034f, -265.5387f, 93.4797f),
                new Vector3(1285.837f, -200.1838f, 101.6768f),
                new Vector3(1339.687f, -118.6176f, 118.978f),
                new Vector3(1434.97f, -126.715f, 135.489f),
                new Vector3(1525.515f, -96.4854f, 153.6323f),
                new Vector3(1614.192f, -78.6644f, 164.6403f),
                new Vector3(1670.158f, -71.3688f, 173.1015f),
                new Vector3(1656.331f, 2.6063f, 173.3707f),
                new Vector3(1672.546f, 61.9223f, 171.5893f),
                new Vector3(1743.16f, 102.4635f, 170.7026f),
                new Vector3(1829.009f, 157.0153f, 170.715f),
                new Vector3(1801.402f, 271.0746f, 173.0026f),
                new Vector3(1809.914f, 364.6624f, 171.2751f),
                new Vector3(1787.935f, 452.6199f, 170.8478f),
                new Vector3(1893.946f, 478.6849f, 171.302f),
                new Vector3(1933.7f, 592.6371f, 175.3823f),
                new Vector3(1922.202f, 720.713f, 189.2288f),
                new Vector3(1917.967f, 845.2608f, 202.3348f),
                new Vector3(1965.865f, 918.3645f, 214.3447f),
                new Vector3(2010.345f, 990.9797f, 210.7953f),
                new Vector3(2024.567f, 1093.359f, 199.1071f),
                new Vector3(1996.384f, 1185.14f, 185.7016f),
                new Vector3(1966.332f, 1273.729f, 171.4658f),
                new Vector3(1929.797f, 1336.313f, 156.9078f),
                new Vector3(1825.753f, 1279.276f, 143.6301f),
                new Vector3(1735.101f, 1221.909f, 131.4754f),
                new Vector3(1696.304f, 1095.768f, 121.6426f),
                new Vector3(1614.519f, 971.3905f, 95.3758f),
                new Vector3(1549.636f, 870.6722f, 77.0395f)
            };

            // Warmup record cache
            RefreshRecordCache(RallyEventType.MountainRally1, "Unknown");

            // Script Events
            Tick += OnTick;
            KeyDown += OnKeyDown;
            KeyUp += OnKeyUp;
            Aborted += OnAborted;
        }

        private string GetEventDisplayName(RallyEventType eventType)
        {
            // Any value other than MountainRally1 is shown as rally 2. These exact strings are
            // also written to the records file by SaveRecord and matched back by
            // MatchesEventDirection, so changing them orphans existing record lines unless that
            // matcher changes too.
            return eventType == RallyEventType.MountainRally1 ? "MOUNTAIN RALLY 1" : "MOUNTAIN RALLY 2";
        }

        /// <summary>
        /// Returns true only when the player ped exists and sits in an existing vehicle; vehicle is
        /// null whenever it returns false.
        /// </summary>
        private bool IsPlayerInVehicle(out Vehicle vehicle)
        {
            vehicle = null;
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return false;

            if (player.IsInVehicle() && player.CurrentVehicle != null && player.CurrentVehicle.Exists())
            {
                vehicle = player.CurrentVehicle;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the registration zone within maxDistance of pos. When both zones are in range the
        /// nearer one wins, and a tie goes to MountainRally1. When neither is in range, eventType
        /// is set to MountainRally1 only to satisfy the out parameter, so the false result must be
        /// checked.
        /// </summary>
        private bool TryGetRegistrationAtPosition(Vector3 pos, float maxDistance, out RallyEventType eventType)
        {
            float dist1 = pos.DistanceTo(_rally1RegPos);
            float dist2 = pos.DistanceTo(_rally2RegPos);

            if (dist1 <= maxDistance && dist1 <= dist2)
            {
                eventType = RallyEventType.MountainRally1;
                return true;
            }
            else if (dist2 <= maxDistance)
            {
                eventType = RallyEventType.MountainRally2;
                return true;
            }

            eventType = RallyEventType.MountainRally1;
            return false;
        }

        /// <summary>
        /// Subtract (numpad minus), pressed during any non-Idle phase, arms the 5 s retire hold.
        /// The IsRunning check matters because key repeat can raise KeyDown again while the key is
        /// held, and restarting each time would keep the hold below 5 s. The return also keeps
        /// Subtract from reaching the Enter check.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Retire Hold Timer (5s)
            if (e.KeyCode == Keys.Subtract && _phase != RallyPhase.Idle)
            {
                if (!_retireHoldTimer.IsRunning)
                {
                    _retireHoldTimer.Restart();
                }
                return;
            }

            // Enter starts a race only from inside a vehicle.
            if (!IsPlayerInVehicle(out Vehicle veh)) return;

            // Registration Start Trigger
            if (e.KeyCode == Keys.Return && _phase == RallyPhase.Idle)
            {
                // The Enter radius is 10 while the drawn zone and the panel use 8, so the key
                // still works a little outside the visible ring.
                if (TryGetRegistrationAtPosition(veh.Position, 10.0f, out RallyEventType targetEvt))
                {
                    // Cancel any leftover previous records popup overlay
                    _showRecordPopup = false;
                    // Dismisses a popup still showing from the last finish so it does not overlap
                    // the new countdown.
                    _recordPopupTimer.Reset();

                    StartSingleEventCountdown(veh, targetEvt);
                }
            }
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Releasing the key in any phase zeroes the hold, so the 5 s must be one continuous
            // press.
            if (e.KeyCode == Keys.Subtract)
            {
                _retireHoldTimer.Reset();
            }
        }

        /// <summary>
        /// Ends the active race early. It moves the player's vehicle, or the ped on foot, 0.9 units
        /// above the active event's registration point, clears the race stopwatches and returns to
        /// Idle. OnTick calls it once the retire key has been held for 5 s.
        /// </summary>
        private void TeleportToReturnRegistration()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;

            Vector3 regPos = (_activeEvent == RallyEventType.MountainRally2) ? _rally2RegPos : _rally1RegPos;
            float regHeading = (_activeEvent == RallyEventType.MountainRally2) ? _rally2RegHeading : _rally1RegHeading;

            // Spawn slightly above the ground
            Vector3 returnPos = regPos + new Vector3(0f, 0f, 0.9f);
            // Fallback key for the cache refresh when the player is on foot.
            string vehKey = "Unknown";

            if (player.IsInVehicle() && player.CurrentVehicle != null && player.CurrentVehicle.Exists())
            {
                Vehicle veh = player.CurrentVehicle;
                vehKey = GetVehicleRecordKey(veh);
                // Releases the handbrake that the countdown forces on; otherwise a retire during
                // the countdown would leave the car locked.
                veh.IsHandbrakeForcedOn = false;
                veh.Position = returnPos;
                veh.Heading = regHeading;
                veh.Speed = 0f;
            }
            else
            {
                player.Position = returnPos;
                player.Heading = regHeading;
            }

            // _currentCheckpointIndex and _activeCheckpoints are left as they are;
            // StartSingleEventCountdown resets them before the next race.
            _raceTimer.Reset();
            _startTimer.Reset();
            _retireHoldTimer.Reset();
            _npcSweepTimer.Reset();
            _goBannerTimer.Reset();
            _phase = RallyPhase.Idle;

            // Refreshes the panel so it shows this car's numbers right away at the registration.
            RefreshRecordCache(_activeEvent, vehKey);

            // Blips follow the same rule as in OnTick: shown only while the player is in a
            // vehicle.
            if (IsPlayerInVehicle(out _))
            {
                RefreshBlipsForCurrentState();
            }
            else
            {
                RemoveAllBlips();
            }

            Notification.Show("~y~Race retired.~w~ Teleported back to registration.", false);
        }

        /// <summary>
        /// Moves veh to the event's start, freezes it and enters Countdown. ConfigureEventRoute
        /// must run first, because the start position, heading and checkpoint list used below come
        /// from it.
        /// </summary>
        private void StartSingleEventCountdown(Vehicle veh, RallyEventType eventType)
        {
            _activeEvent = eventType;
            ConfigureEventRoute();

            // Clear stray NPC/civilian traffic around the start
            ClearRouteNpcsAndTraffic(_activeStartPos, 160f, veh);
            // Restarting here delays OnTick's first sweep by 800 ms, since this call just cleared
            // the start area.
            _npcSweepTimer.Restart();

            Vector3 spawnPos = _activeStartPos + new Vector3(0f, 0f, 0.9f);

            veh.Position = spawnPos;
            veh.Heading = _activeStartHeading;
            veh.Speed = 0f;
            // OnTick also re-forces the handbrake on every countdown frame and releases it when
            // the count reaches zero.
            veh.IsHandbrakeForcedOn = true;

            _currentCheckpointIndex = 0;
            _lastCountdownNumber = 6;

            _retireHoldTimer.Reset();
            _goBannerTimer.Reset();

            _phase = RallyPhase.Countdown;
            _startTimer.Restart();

            RemoveRegistrationBlips();
            Notification.Show("~g~" + GetEventDisplayName(_activeEvent) + "~w~ starting in 5s...", false);
        }

        /// <summary>
        /// Rally 1 runs the base route as listed; rally 2 runs it backwards, from the rally 1
        /// finish to the rally 1 start. A fresh list is built each time, so Reverse works on the
        /// copy and _baseCheckpoints keeps its order.
        /// </summary>
        private void ConfigureEventRoute()
        {
            if (_activeEvent == RallyEventType.MountainRally1)
            {
                _activeStartPos = _forwardStartPos;
                _activeStartHeading = _forwardStartHeading;
                _activeFinishPos = _forwardFinishPos;
                _activeCheckpoints = new List<Vector3>(_baseCheckpoints);
            }
            else
            {
                _activeStartPos = _forwardFinishPos;
                // Turns the finish heading around, and the modulo keeps it within 0 to 360. Here
                // 143.4222 + 180 = 323.4222; a heading of 200 would give 380 % 360 = 20.
                _activeStartHeading = (_forwardFinishHeading + 180f) % 360f;
                _activeFinishPos = _forwardStartPos;
                _activeCheckpoints = new List<Vector3>(_baseCheckpoints);
                _activeCheckpoints.Reverse();
            }
        }

        /// <summary>
        /// These natives affect only the frame they are called in, so OnTick calls this on every
        /// frame of a race phase.
        /// </summary>
        private void SuppressNpcsDuringRace()
        {
            Function.Call(Hash.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, 0.0f);
            Function.Call(Hash.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, 0.0f);
            Function.Call(Hash.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME, 0.0f);
            Function.Call(Hash.SET_PED_DENSITY_MULTIPLIER_THIS_FRAME, 0.0f);
            Function.Call(Hash.SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME, 0.0f);
        }

        /// <summary>
        /// Deletes every other vehicle and every non-player ped positioned within radius of center.
        /// The player's own vehicle and the player ped are skipped by reference; everything else in
        /// range is removed outright.
        /// </summary>
        private void ClearRouteNpcsAndTraffic(Vector3 center, float radius, Vehicle playerVeh)
        {
            Ped player = Game.Player.Character;

            foreach (Vehicle npcVeh in World.GetAllVehicles())
            {
                if (npcVeh != null && npcVeh.Exists() && npcVeh != playerVeh)
                {
                    if (npcVeh.Position.DistanceTo(center) <= radius)
                    {
                        npcVeh.Delete();
                    }
                }
            }

            foreach (Ped npcPed in World.GetAllPeds())
            {
                if (npcPed != null && npcPed.Exists() && npcPed != player)
                {
                    if (!npcPed.IsPlayer && npcPed.Position.DistanceTo(center) <= radius)
                    {
                        npcPed.Delete();
                    }
                }
            }
        }

        private void PlayCountdownBeep()
        {
            // Called once per digit change by the countdown, not on every frame.
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "321", "HUD_MINI_GAME_SOUNDSET", true);
        }

        private void PlayGoSound()
        {
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "GO", "HUD_MINI_GAME_SOUNDSET", true);
        }

        /// <summary>
        /// Per-frame driver. The stopwatch-timed overlays draw first, so they still show when the
        /// player is on foot. The retire check comes next and returns after the teleport, so
        /// nothing later acts on the ended race. Everything after the vehicle check relies on
        /// playerVeh.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            // 1. Transient records popup overlays
            if (_showRecordPopup)
            {
                // Draw calls last one frame, so the popup is redrawn on every tick until 5 s have
                // passed.
                if (_recordPopupTimer.Elapsed.TotalSeconds >= 5.0)
                {
                    _showRecordPopup = false;
                    _recordPopupTimer.Reset();
                }
                else
                {
                    DrawRecordPopup();
                }
            }

            // 2. Transient GO banner overlay (independent of vehicle state)
            if (_goBannerTimer.IsRunning)
            {
                // The GO banner stays visible for 0.9 s after the countdown ends.
                if (_goBannerTimer.Elapsed.TotalSeconds >= 0.9)
                {
                    _goBannerTimer.Reset();
                }
                else
                {
                    DrawCenterGoOverlay();
                }
            }

            // 3. Retire hold countdown overlay (works in any phase)
            if (_phase != RallyPhase.Idle && _retireHoldTimer.IsRunning)
            {
                double heldSec = _retireHoldTimer.Elapsed.TotalSeconds;
                if (heldSec >= 5.0)
                {
                    TeleportToReturnRegistration();
                    return;
                }
                else
                {
                    // Whole seconds left, rounded up. Held 2.3 s gives ceil(2.7) = 3, and held 4.2
                    // s gives 1; the result is never below 1.
                    int countdownRemaining = Math.Max(1, (int)Math.Ceiling(5.0 - heldSec));
                    Screen.ShowSubtitle(string.Format("Retiring in ~r~{0}s~w~...", countdownRemaining), 200);
                }
            }

            bool inVeh = IsPlayerInVehicle(out Vehicle playerVeh);

            // Exit vehicle handling
            if (!inVeh)
            {
                // Runs once per exit. Leaving the vehicle cancels any countdown or race outright,
                // writes no record and hides all blips.
                if (_wasInVehicle)
                {
                    RemoveAllBlips();
                    if (_phase != RallyPhase.Idle)
                    {
                        // The handbrake forced during a countdown is released on the vehicle just left.
                        Vehicle lastVeh = Game.Player.Character?.LastVehicle;
                        // The handbrake is forced only during Countdown; in Racing it has already
                        // been released.
                        if (_phase == RallyPhase.Countdown && lastVeh != null && lastVeh.Exists()) lastVeh.IsHandbrakeForcedOn = false;
                        _raceTimer.Reset();
                        _startTimer.Reset();
                        _retireHoldTimer.Reset();
                        _npcSweepTimer.Reset();
                        _goBannerTimer.Reset();
                        _phase = RallyPhase.Idle;
                    }
                    _wasInVehicle = false;
                }
                return;
            }

            // First frame back in a vehicle: restores the blips for the current phase, which are
            // the registration blips when Idle.
            if (!_wasInVehicle)
            {
                _wasInVehicle = true;
                RefreshBlipsForCurrentState();
            }

            // Keep the area clear of NPCs and traffic while the race is running
            if (_phase != RallyPhase.Idle)
            {
                SuppressNpcsDuringRace();
                // Runs a full sweep around the moving car at most every 800 ms. The !IsRunning
                // test forces a sweep if the timer is not running.
                if (!_npcSweepTimer.IsRunning || _npcSweepTimer.ElapsedMilliseconds >= 800)
                {
                    ClearRouteNpcsAndTraffic(playerVeh.Position, 160f, playerVeh);
                    _npcSweepTimer.Restart();
                }
            }

            Vector3 playerPos = playerVeh.Position;

            if (_phase == RallyPhase.Idle)
            {
                DrawZone(_rally1RegPos, Color.FromArgb(140, 255, 215, 0), 8.0f);
                DrawZone(_rally2RegPos, Color.FromArgb(140, 255, 140, 0), 8.0f);

                // The panel and prompt appear only within 8 units of a registration point.
                if (TryGetRegistrationAtPosition(playerPos, 8.0f, out RallyEventType currEvt))
                {
                    string vehKey = GetVehicleRecordKey(playerVeh);

                    // Re-reads the records file only when the zone or car differs from the cached
                    // one, or after 3 s. Vehicle names compare case-insensitively, as in the file
                    // lookups.
                    if (currEvt != _cachedEventType || !vehKey.Equals(_cachedVehicleName, StringComparison.OrdinalIgnoreCase) || !_recordCacheTimer.IsRunning || _recordCacheTimer.ElapsedMilliseconds >= 3000)
                    {
                        RefreshRecordCache(currEvt, vehKey);
                    }

                    DrawRegistrationPanel(GetEventDisplayName(currEvt), _cachedTrackBestText, _cachedVehicleName, _cachedCarBestText);
                    Screen.ShowSubtitle("Press ~g~ENTER~w~ to start race", 250);
                }
            }
            else if (_phase == RallyPhase.Countdown)
            {
                double countdownElapsedSec = _startTimer.Elapsed.TotalSeconds;
                // The digit counts down from the start: 0.4 s elapsed gives 5 - 0 = 5, 4.99 s
                // gives 1, and at 5.0 s it reaches 0 and the race begins. The beep fires only when
                // the digit drops below _lastCountdownNumber, so once per digit.
                int currentNum = 5 - (int)Math.Floor(countdownElapsedSec);

                // Holding speed at zero and forcing the handbrake every frame keeps the car from
                // rolling or launching early.
                playerVeh.Speed = 0f;
                playerVeh.IsHandbrakeForcedOn = true;

                if (currentNum > 0)
                {
                    if (currentNum < _lastCountdownNumber)
                    {
                        _lastCountdownNumber = currentNum;
                        PlayCountdownBeep();
                    }
                    DrawCenterCountdownOverlay(currentNum.ToString(CultureInfo.InvariantCulture), false);
                }
                else
                {
                    playerVeh.IsHandbrakeForcedOn = false;
                    _phase = RallyPhase.Racing;
                    _raceTimer.Restart();
                    _goBannerTimer.Restart();
                    PlayGoSound();

                    // With an empty checkpoint list, the first blip points straight at the finish.
                    if (_activeCheckpoints.Count > 0)
                    {
                        SetRaceBlip(_activeCheckpoints[0], "Rally Checkpoint", (BlipColor)51, BlipSprite.Standard);
                    }
                    else
                    {
                        SetRaceBlip(_activeFinishPos, "Rally Finish", BlipColor.Red, (BlipSprite)58);
                    }
                }
            }
            else if (_phase == RallyPhase.Racing)
            {
                string elapsed = _raceTimer.Elapsed.ToString(@"mm\:ss\.ff");
                string eventTitle = GetEventDisplayName(_activeEvent);

                // The retire prompt and the race clock share the subtitle line, so the clock is
                // withheld while the retire key is held.
                if (!_retireHoldTimer.IsRunning)
                {
                    Screen.ShowSubtitle("~y~" + elapsed + "~w~", 250);
                }

                if (_currentCheckpointIndex < _activeCheckpoints.Count)
                {
                    Vector3 currentCp = _activeCheckpoints[_currentCheckpointIndex];
                    DrawZone(currentCp, Color.FromArgb(140, 255, 180, 0), 10.0f);

                    // Reaching a checkpoint only advances the index and repoints the blip; the
                    // next checkpoint's zone is drawn from the next frame.
                    if (playerPos.DistanceTo(currentCp) <= 10.0f)
                    {
                        _currentCheckpointIndex++;
                        if (_currentCheckpointIndex < _activeCheckpoints.Count)
                        {
                            SetRaceBlip(_activeCheckpoints[_currentCheckpointIndex], "Rally Checkpoint", (BlipColor)51, BlipSprite.Standard);
                        }
                        else
                        {
                            SetRaceBlip(_activeFinishPos, "Rally Finish", BlipColor.Red, (BlipSprite)58);
                        }
                    }
                }
                else
                {
                    DrawZone(_activeFinishPos, Color.FromArgb(160, 230, 40, 40), 10.0f);

                    if (playerPos.DistanceTo(_activeFinishPos) <= 10.0f)
                    {
                        // Stop rather than Reset, so Elapsed below still holds the final time.
                        _raceTimer.Stop();
                        _retireHoldTimer.Reset();
                        _npcSweepTimer.Reset();
                        _goBannerTimer.Reset();

                        TimeSpan ts = _raceTimer.Elapsed;
                        string timeStr = ts.ToString(@"mm\:ss\.ff");
                        double totalMs = ts.TotalMilliseconds;
                        string carName = GetVehicleRecordKey(playerVeh);

                        // This must run before SaveRecord, because it compares against the bests
                        // already in the file. A new record must be strictly faster, so a file
                        // already holding this run could never report one.
                        EvaluateAndTriggerNewRecordPopup(_activeEvent, carName, timeStr, totalMs, out string recordTag);

                        SaveRecord(eventTitle, timeStr, totalMs, carName);
                        // Updates the cached panel text with the line just saved.
                        RefreshRecordCache(_activeEvent, carName);

                        string tagText = string.IsNullOrEmpty(recordTag) ? "" : " ~g~(" + recordTag + "!)~w~";
                        Notification.Show("~g~FINISH (" + eventTitle + ")!~w~ Time: ~y~" + timeStr + tagText, false);

                        _phase = RallyPhase.Idle;
                        RemoveRaceBlip();
                        SetRegistrationBlips();
                    }
                }
            }
        }

        /// <summary>
        /// Dark box with a thin yellow strip along its top edge; coordinates are fractions of the
        /// screen. The strip's center is centerY - height/2 + 0.002: 0.34 - 0.065 + 0.002 = 0.277,
        /// so the 0.004-high strip spans 0.275 to 0.279.
        /// </summary>
        private void DrawCenterCountdownOverlay(string numberText, bool isGo)
        {
            float width = 0.14f;
            float height = 0.13f;
            float centerX = 0.5f;
            float centerY = 0.34f;

            Function.Call(Hash.DRAW_RECT, centerX, centerY, width, height, 12, 15, 22, 185);
            Function.Call(Hash.DRAW_RECT, centerX, centerY - (height * 0.5f) + 0.002f, width, 0.004f, 255, 195, 0, 240);

            // Text style natives apply to the next text command, so they are set again before each
            // draw.
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, 1.35f, 1.35f);
            Function.Call(Hash.SET_TEXT_CENTRE, true);

            // Large solid yellow for the start card numbers
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 205, 35, 255);

            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, numberText);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, centerX, centerY - 0.056f);
        }

        /// <summary>
        /// Same layout as the countdown card, but wider, green and fixed to the text GO!.
        /// </summary>
        private void DrawCenterGoOverlay()
        {
            float width = 0.2f;
            float height = 0.125f;
            float centerX = 0.5f;
            float centerY = 0.34f;

            Function.Call(Hash.DRAW_RECT, centerX, centerY, width, height, 12, 22, 16, 195);
            Function.Call(Hash.DRAW_RECT, centerX, centerY - (height * 0.5f) + 0.002f, width, 0.004f, 95, 245, 130, 245);

            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, 1.2f, 1.2f);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_COLOUR, 110, 250, 140, 255);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "GO!");
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, centerX, centerY - 0.048f);
        }

        /// <summary>
        /// Compares totalMs against the best times already stored for this event, both overall and
        /// for carName. A missing stored time counts as beaten, but an equal time does not. Only
        /// when at least one record falls does it fill the popup text and start its 5 s timer. It
        /// returns the matching tag, or null otherwise, for the finish notification.
        /// </summary>
        private void EvaluateAndTriggerNewRecordPopup(RallyEventType eventType, string carName, string formattedTime, double totalMs, out string recordTag)
        {
            recordTag = null;
            GetEventBestMs(eventType, carName, out double? priorTrack, out double? priorCar);

            bool isNewTrack = !priorTrack.HasValue || totalMs < priorTrack.Value;
            bool isNewCar = !priorCar.HasValue || totalMs < priorCar.Value;

            if (!isNewTrack && !isNewCar)
            {
                _showRecordPopup = false;
                return;
            }

            if (isNewTrack && isNewCar)
            {
                _popupBadgeText = "NEW TRACK & CAR RECORD!";
                recordTag = "NEW TRACK & CAR RECORD";
            }
            else if (isNewTrack)
            {
                _popupBadgeText = "NEW TRACK RECORD!";
                recordTag = "NEW TRACK RECORD";
            }
            else
            {
                _popupBadgeText = "NEW CAR RECORD!";
                recordTag = "NEW CAR RECORD";
            }

            _popupTitleText = "Congratulations! " + GetEventDisplayName(eventType);
            _popupTimeText = "New Record: " + formattedTime;
            _popupDetailText = "Vehicle: " + carName;

            _showRecordPopup = true;
            _recordPopupTimer.Restart();
        }

        /// <summary>
        /// A thick gold strip frames the top of the popup and a thin green one the bottom. Text
        /// starts at 0.5 - 0.46 × 0.34 = 0.3436, just inside the 0.33 left edge.
        /// </summary>
        private void DrawRecordPopup()
        {
            float width = 0.34f;
            float height = 0.145f;
            float centerX = 0.5f;
            float centerY = 0.2f;

            Function.Call(Hash.DRAW_RECT, centerX, centerY, width, height, 12, 15, 22, 220);
            Function.Call(Hash.DRAW_RECT, centerX, centerY - (height * 0.5f) + 0.003f, width, 0.006f, 255, 200, 20, 255);
            Function.Call(Hash.DRAW_RECT, centerX, centerY + (height * 0.5f) - 0.002f, width, 0.003f, 90, 230, 130, 220);

            float textLeft = centerX - (width * 0.46f);

            DrawPanelText(_popupBadgeText, textLeft, centerY - 0.06f, 0.36f, 255, 210, 40, 255);
            DrawPanelText(_popupTitleText, textLeft, centerY - 0.028f, 0.35f, 220, 235, 255, 255);
            DrawPanelText(_popupTimeText, textLeft, centerY + 0.005f, 0.42f, 115, 245, 145, 255);
            DrawPanelText(_popupDetailText, textLeft, centerY + 0.042f, 0.33f, 200, 205, 215, 255);
        }

        /// <summary>
        /// The panel sits right of center, with its left edge at 0.842 - 0.1275 = 0.7145 and its
        /// right edge at 0.9695. Text starts at 0.842 - 0.1173 ≈ 0.7247.
        /// </summary>
        private void DrawRegistrationPanel(string stageTitle, string trackBestText, string vehicleName, string carBestText)
        {
            float width = 0.255f;
            float height = 0.112f;
            float centerX = 0.842f;
            float centerY = 0.45f;

            Function.Call(Hash.DRAW_RECT, centerX, centerY, width, height, 15, 18, 24, 190);
            Function.Call(Hash.DRAW_RECT, centerX, centerY - (height * 0.5f) + 0.002f, width, 0.004f, 255, 195, 0, 235);

            float textLeft = centerX - (width * 0.46f);

            DrawPanelText(stageTitle, textLeft, centerY - 0.047f, 0.32f, 255, 200, 30, 255);
            DrawPanelText("Track Best: " + trackBestText, textLeft, centerY - 0.017f, 0.34f, 255, 255, 255, 255);
            DrawPanelText("Car (" + vehicleName + "): " + carBestText, textLeft, centerY + 0.013f, 0.34f, 120, 235, 155, 255);
        }

        /// <summary>
        /// Draws left-aligned text at (x, y) in screen fractions. Every style call comes before the
        /// BEGIN/END pair, because those settings are used by that one draw.
        /// </summary>
        private void DrawPanelText(string text, float x, float y, float scale, int r, int g, int b, int a)
        {
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
        }

        /// <summary>
        /// Maps a Direction field from the file to an event. Besides the two display names, FORWARD
        /// counts as rally 1 and REVERSE as rally 2. Case and surrounding spaces are ignored, and
        /// blank input matches neither.
        /// </summary>
        private bool MatchesEventDirection(RallyEventType targetEvent, string recordedDir)
        {
            if (string.IsNullOrWhiteSpace(recordedDir)) return false;

            string d = recordedDir.Trim();
            if (targetEvent == RallyEventType.MountainRally1)
            {
                return d.Equals("MOUNTAIN RALLY 1", StringComparison.OrdinalIgnoreCase) || d.Equals("FORWARD", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                return d.Equals("MOUNTAIN RALLY 2", StringComparison.OrdinalIgnoreCase) || d.Equals("REVERSE", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Scans every parsable line of the records file for the event and returns the fastest time
        /// overall and the fastest time set with currentVehicleName. A result stays null when no
        /// line qualifies, when the file is missing, or when reading throws, because the catch
        /// discards the error. A blank vehicle name leaves bestCarMs null.
        /// </summary>
        private void GetEventBestMs(RallyEventType eventType, string currentVehicleName, out double? bestTrackMs, out double? bestCarMs)
        {
            bestTrackMs = null;
            bestCarMs = null;

            try
            {
                if (File.Exists(_recordsFilePath))
                {
                    string[] lines = File.ReadAllLines(_recordsFilePath);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        if (TryParseRecordLine(line, out string dir, out double totalMs, out _, out string veh))
                        {
                            if (!MatchesEventDirection(eventType, dir)) continue;

                            if (!bestTrackMs.HasValue || totalMs < bestTrackMs.Value)
                            {
                                bestTrackMs = totalMs;
                            }

                            if (!string.IsNullOrWhiteSpace(currentVehicleName) && string.Equals(veh, currentVehicleName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!bestCarMs.HasValue || totalMs < bestCarMs.Value)
                                {
                                    bestCarMs = totalMs;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the same scan as GetEventBestMs, but keeps the formatted time text and the record
        /// holder's car and turns them into panel strings. With no records, the track text is
        /// --:--.-- and the car text is None. Restarting _recordCacheTimer marks this read for
        /// OnTick's 3 s staleness check.
        /// </summary>
        private void RefreshRecordCache(RallyEventType eventType, string currentVehicleName)
        {
            _cachedEventType = eventType;
            _cachedVehicleName = string.IsNullOrWhiteSpace(currentVehicleName) ? "Unknown" : currentVehicleName;
            _recordCacheTimer.Restart();

            double? bestTrackMs = null;
            string bestTrackTimeFormatted = null;
            string bestTrackCarName = null;

            double? bestCarMs = null;
            string bestCarTimeFormatted = null;

            try
            {
                if (File.Exists(_recordsFilePath))
                {
                    string[] lines = File.ReadAllLines(_recordsFilePath);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        if (TryParseRecordLine(line, out string dir, out double totalMs, out string timeFormatted, out string carName))
                        {
                            if (!MatchesEventDirection(eventType, dir)) continue;

                            if (!bestTrackMs.HasValue || totalMs < bestTrackMs.Value)
                            {
                                bestTrackMs = totalMs;
                                bestTrackTimeFormatted = timeFormatted;
                                bestTrackCarName = carName;
                            }

                            // carName is never null here, because TryParseRecordLine only succeeds
                            // with a non-blank vehicle.
                            if (carName.Equals(_cachedVehicleName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!bestCarMs.HasValue || totalMs < bestCarMs.Value)
                                {
                                    bestCarMs = totalMs;
                                    bestCarTimeFormatted = timeFormatted;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            if (bestTrackTimeFormatted != null)
            {
                _cachedTrackBestText = string.IsNullOrWhiteSpace(bestTrackCarName) ? bestTrackTimeFormatted : bestTrackTimeFormatted + " (" + bestTrackCarName + ")";
            }
            else
            {
                _cachedTrackBestText = "--:--.--";
            }

            _cachedCarBestText = bestCarTimeFormatted ?? "None";
        }

        /// <summary>
        /// Key under which runs are stored and compared: the trimmed display name, or the model
        /// hash as an invariant-culture integer when the display name is blank. A missing vehicle
        /// gives Unknown.
        /// </summary>
        private string GetVehicleRecordKey(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return "Unknown";

            string displayName = veh.DisplayName;
            if (!string.IsNullOrWhiteSpace(displayName)) return displayName.Trim();
            return veh.Model.Hash.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses a line written by SaveRecord by locating the Direction:, Time: and Vehicle:
        /// labels in any case. For "Direction: MOUNTAIN RALLY 1 | Time: 01:23.45 (83450.0 ms) |
        /// Vehicle: CarA", the direction is the text between the first two labels with spaces and
        /// pipes trimmed. formattedTime is 01:23.45, up to the first space; totalMs is 83450.0,
        /// from inside the parentheses; vehicle is CarA, everything after Vehicle:.
        /// </summary>
        private bool TryParseRecordLine(string line, out string direction, out double totalMs, out string formattedTime, out string vehicle)
        {
            direction = null;
            totalMs = 0.0;
            formattedTime = null;
            vehicle = null;

            try
            {
                int dirIdx = line.IndexOf("Direction:", StringComparison.OrdinalIgnoreCase);
                int timeIdx = line.IndexOf("Time:", StringComparison.OrdinalIgnoreCase);
                int vehIdx = line.IndexOf("Vehicle:", StringComparison.OrdinalIgnoreCase);

                // Fails when a label is missing, when the "(… ms)" part is absent or not a number,
                // or when the vehicle is blank. On failure the out values may be partly filled.
                if (dirIdx >= 0 && timeIdx >= 0 && vehIdx >= 0)
                {
                    string rawDir = line.Substring(dirIdx + "Direction:".Length, timeIdx - (dirIdx + "Direction:".Length)).Trim();
                    direction = rawDir.Trim('|').Trim();

                    string rawTime = line.Substring(timeIdx + "Time:".Length, vehIdx - (timeIdx + "Time:".Length)).Trim();
                    rawTime = rawTime.Trim('|').Trim();

                    int firstSpace = rawTime.IndexOf(' ');
                    formattedTime = firstSpace > 0 ? rawTime.Substring(0, firstSpace).Trim() : rawTime;

                    int parenStart = rawTime.IndexOf('(');
                    int msIdx = rawTime.IndexOf("ms)", StringComparison.OrdinalIgnoreCase);
                    if (parenStart >= 0 && msIdx > parenStart)
                    {
                        string msValStr = rawTime.Substring(parenStart + 1, msIdx - (parenStart + 1)).Trim();
                        if (!double.TryParse(msValStr, NumberStyles.Any, CultureInfo.InvariantCulture, out totalMs)) return false;
                    }
                    else return false;

                    vehicle = line.Substring(vehIdx + "Vehicle:".Length).Trim();
                    return !string.IsNullOrWhiteSpace(vehicle);
                }
            }
            catch { return false; }

            return false;
        }

        /// <summary>
        /// Re-creates blips to match _phase: registration blips when Idle, and the next checkpoint
        /// or finish blip when Racing. In Countdown nothing is created, because
        /// StartSingleEventCountdown has already removed the registration blips and the race blip
        /// appears at GO.
        /// </summary>
        private void RefreshBlipsForCurrentState()
        {
            if (_phase == RallyPhase.Idle)
            {
                RemoveRaceBlip();
                SetRegistrationBlips();
            }
            else if (_phase == RallyPhase.Racing)
            {
                RemoveRegistrationBlips();
                if (_currentCheckpointIndex < _activeCheckpoints.Count)
                {
                    SetRaceBlip(_activeCheckpoints[_currentCheckpointIndex], "Rally Checkpoint", (BlipColor)51, BlipSprite.Standard);
                }
                else
                {
                    SetRaceBlip(_activeFinishPos, "Rally Finish", BlipColor.Red, (BlipSprite)58);
                }
            }
        }

        /// <summary>
        /// Appends one line: a bracketed timestamp, the event label padded to 16 characters, the
        /// mm:ss.ff time with milliseconds to one decimal in parentheses, and the vehicle key,
        /// separated by pipes. Any exception is swallowed, so the finish continues without an
        /// error.
        /// </summary>
        private void SaveRecord(string directionLabel, string formattedTime, double totalMs, string carName)
        {
            try
            {
                string msString = totalMs.ToString("0.0", CultureInfo.InvariantCulture);
                string recordLine = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] Direction: {1,-16} | ", DateTime.Now, directionLabel) +
                                    "Time: " + formattedTime + " (" + msString + " ms) | Vehicle: " + carName;

                File.AppendAllText(_recordsFilePath, recordLine + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Draws a translucent vertical cylinder for one frame, sunk 1 unit below center and 4
        /// units tall, with the radius value used for both horizontal scales.
        /// </summary>
        private void DrawZone(Vector3 center, Color color, float radius)
        {
            World.DrawMarker(MarkerType.VerticalCylinder, center - new Vector3(0f, 0f, 1.0f), Vector3.Zero, Vector3.Zero, new Vector3(radius, radius, 4.0f), color, false);
        }

        private void SetRegistrationBlips()
        {
            // Removing first prevents a second pair of blips when this runs while the old ones
            // still exist.
            RemoveRegistrationBlips();
            _rally1RegBlip = CreateBlip(_rally1RegPos, "Mountain Rally 1 Registration", (BlipColor)66, BlipSprite.RaceFinish);
            _rally2RegBlip = CreateBlip(_rally2RegPos, "Mountain Rally 2 Registration", (BlipColor)51, BlipSprite.RaceFinish);
        }

        private void RemoveRegistrationBlips()
        {
            if (_rally1RegBlip != null && _rally1RegBlip.Exists()) { _rally1RegBlip.Delete(); _rally1RegBlip = null; }
            if (_rally2RegBlip != null && _rally2RegBlip.Exists()) { _rally2RegBlip.Delete(); _rally2RegBlip = null; }
        }

        /// <summary>
        /// Only one race blip exists at a time; each call replaces the previous one.
        /// </summary>
        private void SetRaceBlip(Vector3 pos, string name, BlipColor color, BlipSprite sprite)
        {
            RemoveRaceBlip();
            _activeRaceBlip = CreateBlip(pos, name, color, sprite);
        }

        private void RemoveRaceBlip()
        {
            if (_activeRaceBlip != null && _activeRaceBlip.Exists()) { _activeRaceBlip.Delete(); _activeRaceBlip = null; }
        }

        /// <summary>
        /// Styling is applied only if the game actually created the blip. The returned handle may
        /// still be null or non-existing, which the Remove methods tolerate.
        /// </summary>
        private Blip CreateBlip(Vector3 pos, string name, BlipColor color, BlipSprite sprite)
        {
            Blip blip = World.CreateBlip(pos);
            if (blip != null && blip.Exists())
            {
                blip.Sprite = sprite;
                blip.Name = name;
                blip.Color = color;
                blip.Scale = 1.0f;
                blip.ShowRoute = false;
            }
            return blip;
        }

        private void RemoveAllBlips()
        {
            RemoveRegistrationBlips();
            RemoveRaceBlip();
        }

        /// <summary>
        /// Deletes the script's blips when it is stopped so none stay on the map.
        /// </summary>
        private void OnAborted(object sender, EventArgs e)
        {
            RemoveAllBlips();
        }
    }
}
