/*
 * Each fact plays one part of a rally session through the HostTest helpers. It starts the script
 * with chosen records, moves the car, presses keys and ticks. Then it checks what the stub host
 * captured (blips, markers, texts, subtitles, notifications, sounds and densities) along with the
 * records file. Together the facts cover the registration panel, starting a stage, the countdown,
 * checkpoints and finish, retiring, leaving the car and aborting. Facts that depend on timing wait
 * in real time, so their margins are set around the one-second countdown steps, the five-second
 * retire hold and the 800 ms traffic sweep.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

namespace Rally.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, driven the way the host drives the script.</summary>
    public class JobTests : HostTest
    {
        /// <summary>
        /// These are listed in sorted order so they can be compared directly with BlipNames.
        /// </summary>
        private static readonly string[] RegistrationBlips = { "Mountain Rally 1 Registration", "Mountain Rally 2 Registration" };

        [Fact]
        public void J1_Registration_ZonesBlipsAndPanel()
        {
            Start(Record("MOUNTAIN RALLY 1", "03:07.45", 187450.0, "BANSHEE"));

            Assert.Equal(RegistrationBlips, BlipNames);
            Assert.Equal(2, Host.Markers.Count);
            // Each registration marker is expected one unit below its point.
            AssertAt(Reg1 - new Vector3(0f, 0f, 1f), Host.Markers[0].Position);
            AssertAt(Reg2 - new Vector3(0f, 0f, 1f), Host.Markers[1].Position);
            Assert.Empty(Host.Texts);

            // At 7 units from Reg1 the car is still inside the zone, so one tick shows the panel.
            // The car line reads None because the only time on this stage belongs to a BANSHEE.
            Car.Position = Reg1 + new Vector3(7f, 0f, 0f);
            Tick();
            Assert.Equal(2, Host.Markers.Count);
            Assert.Equal(new[] { "MOUNTAIN RALLY 1", "Track Best: 03:07.45 (BANSHEE)", "Car (SULTAN): None" }, Host.Texts);
            Assert.Equal("Press ~g~ENTER~w~ to start race", Host.Subtitles.Last());
        }

        [Fact]
        public void J2_Enter_PutsCarAtStageStartAndClearsTraffic()
        {
            // Traffic at 50 and 150 units from the stage start is removed, but a car at 170 units
            // survives. This places the clearing radius between 150 and 170 units.
            Vehicle npcCar = Host.AddVehicle("PANTO", Stage1Start + new Vector3(50f, 0f, 0f));
            Ped npcPed = Host.AddPed(Stage1Start + new Vector3(0f, 150f, 0f));
            Vehicle farCar = Host.AddVehicle("PANTO", Stage1Start + new Vector3(170f, 0f, 0f));
            Start();
            Car.Position = Reg1;
            // A nonzero speed is set here so the test can confirm that starting the stage brings
            // the car to a halt.
            Car.Speed = 12f;
            Press(Keys.Return);

            Assert.False(npcCar.Exists());
            Assert.False(npcPed.Exists());
            Assert.True(farCar.Exists());
            Assert.True(Car.Exists() && Player.Exists() && Player.IsInVehicle());
            AssertAt(Stage1Start + Lift, Car.Position);
            Assert.Equal(270.692f, Car.Heading);
            Assert.Equal(0f, Car.Speed);
            Assert.True(Car.IsHandbrakeForcedOn);
            Assert.Empty(Host.Blips);
            Assert.Equal("~g~MOUNTAIN RALLY 1~w~ starting in 5s...", Host.Notifications.Single());
        }

        [Fact]
        public void J3_Countdown_BeepsEachNumberHoldsCarThenGo()
        {
            Start();
            Car.Position = Reg1;
            Press(Keys.Return);
            var numbers = new List<string>();
            // The test steps in 10 ms slices until the GO sound plays. Speed is forced to 20 at
            // each step to prove that the countdown keeps resetting it to 0. Each new number text
            // is recorded once, which builds the sequence 5, 4, 3, 2, 1.
            while (!Host.Sounds.Contains("GO"))
            {
                Assert.True(Car.IsHandbrakeForcedOn);
                Car.Speed = 20f;
                TickFor(0.01);
                if (!Host.Sounds.Contains("GO"))
                {
                    Assert.Equal(0f, Car.Speed);
                    if (numbers.LastOrDefault() != Host.Texts.Single()) numbers.Add(Host.Texts.Single());
                }
            }

            Assert.Equal(new[] { "5", "4", "3", "2", "1" }, numbers);
            // One "321" beep plays for each number, followed by a single "GO".
            Assert.Equal(new[] { "321", "321", "321", "321", "321", "GO" }, Host.Sounds);
            Assert.False(Car.IsHandbrakeForcedOn);
            Assert.Equal("Rally Checkpoint", RaceBlip.Name);
            AssertAt(FirstCheckpoint, RaceBlip.Position);
            // The "GO!" text first appears on the tick after the GO sound.
            Tick();
            Assert.Contains("GO!", Host.Texts);

            // About 0.95 s later "GO!" has gone. The timer subtitle reads 00:00.9x, which shows
            // the race clock started at GO.
            TickFor(0.95);
            Assert.DoesNotContain("GO!", Host.Texts);
            Assert.Matches(@"^~y~00:00\.9\d~w~$", Host.Subtitles.Last());
        }

        [Fact]
        public void J4_Race_CheckpointsInOrderThenFinishWithTrafficKeptAway()
        {
            Start();
            StartRace(Reg1);
            // All five density natives must be set to zero every frame while racing.
            Assert.Equal(5, Host.Densities.Count);
            Assert.All(Host.Densities.Values, d => Assert.Equal(0f, d));

            // The sweep runs at most every 800 ms: wait for one, then traffic added just after it
            // stays until the next.
            Vehicle npcCar = Host.AddVehicle("PANTO", Car.Position + new Vector3(100f, 0f, 0f));
            while (npcCar.Exists()) TickFor(0.01);
            // Worked timing: the first car vanishing marks a sweep. Traffic added now is still
            // present at 0.5 s, which is under 800 ms, and gone by 0.9 s.
            npcCar = Host.AddVehicle("PANTO", Car.Position + new Vector3(100f, 0f, 0f));
            Ped npcPed = Host.AddPed(Car.Position + new Vector3(0f, 100f, 0f));
            TickFor(0.5);
            Assert.True(npcCar.Exists() && npcPed.Exists());
            TickFor(0.4);
            Assert.False(npcCar.Exists() || npcPed.Exists());

            int checkpoints = 0;
            while (RaceBlip.Name == "Rally Checkpoint")
            {
                Vector3 target = RaceBlip.Position;
                Car.Position = target;
                Tick();
                // Only the current checkpoint is marked, one unit below the checkpoint itself.
                AssertAt(target - new Vector3(0f, 0f, 1f), Host.Markers.Single().Position);
                Assert.Matches(@"^~y~\d\d:\d\d\.\d\d~w~$", Host.Subtitles.Last());
                checkpoints++;
            }
            // Stage 1 has 29 checkpoints before the finish blip appears.
            Assert.Equal(29, checkpoints);
            Assert.Equal("Rally Finish", RaceBlip.Name);
            AssertAt(Stage1Finish, RaceBlip.Position);
            // No finish is reported until the car actually reaches the finish blip.
            Assert.DoesNotContain(Host.Notifications, n => n.Contains("FINISH"));
        }

        [Fact]
        public void J5_Finish_SavesRecordAndShowsPopup()
        {
            // This older record is ten minutes slow, so the new run beats it for both track and
            // car. It must stay as the first line of the file.
            string older = Record("MOUNTAIN RALLY 1", "10:00.00", 600000.0, "BANSHEE");
            Start(older);
            StartRace(Reg1);
            FollowCheckpoints();
            Car.Position = RaceBlip.Position;
            Tick();

            // The time is matched as 00:0x.xx because jumping from checkpoint to checkpoint takes
            // well under ten seconds.
            Match finish = Regex.Match(Host.Notifications.Last(), @"^~g~FINISH \(MOUNTAIN RALLY 1\)!~w~ Time: ~y~(00:0\d\.\d\d) ~g~\(NEW TRACK & CAR RECORD!\)~w~$");
            Assert.True(finish.Success, Host.Notifications.Last());
            string time = finish.Groups[1].Value;
            string[] lines = File.ReadAllLines(RecordsFile);
            Assert.Equal(older, lines[0]);
            // The new record is appended as exactly one extra line, tagged SULTAN.
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] Direction: MOUNTAIN RALLY 1 \| Time: " + time + @" \(\d+\.\d ms\) \| Vehicle: SULTAN$", lines.Skip(1).Single());
            Assert.Equal(RegistrationBlips, BlipNames);

            // The popup texts show on the tick after the finish.
            Tick();
            Assert.Equal(new[] { "NEW TRACK & CAR RECORD!", "Congratulations! MOUNTAIN RALLY 1", "New Record: " + time, "Vehicle: SULTAN" }, Host.Texts);

            // The registration panel already reflects the new record on the next visit.
            Car.Position = Reg1;
            Tick();
            Assert.Contains("Track Best: " + time + " (SULTAN)", Host.Texts);
            Assert.Contains("Car (SULTAN): " + time, Host.Texts);
        }

        [Fact]
        public void J6_Retire_HoldingMinusFiveSecondsReturnsToRegistration_ReleasingCancels()
        {
            Start();
            Car.Position = Reg2;
            // Here the retire hold begins during the countdown, not mid-race.
            Press(Keys.Return);
            Host.KeyDown(Script, Keys.Subtract);
            TickFor(1.0);
            Assert.Equal("Retiring in ~r~5s~w~...", Host.Subtitles.First());
            // After 1 s held, releasing the key and pressing again restarts the five-second hold.
            Host.KeyUp(Script, Keys.Subtract);
            TickFor(0.3);
            Host.KeyDown(Script, Keys.Subtract);
            TickFor(4.0);
            // A second KeyDown without a KeyUp acts like key repeat and does not restart the hold.
            // At 4.2 s there is still no retirement, and after another second (5.2 s) the race
            // retires.
            Host.KeyDown(Script, Keys.Subtract);
            TickFor(0.2);
            Assert.DoesNotContain("~y~Race retired.~w~ Teleported back to registration.", Host.Notifications);

            TickFor(1.0);
            Assert.Contains("Retiring in ~r~1s~w~...", Host.Subtitles);
            Assert.Equal("~y~Race retired.~w~ Teleported back to registration.", Host.Notifications.Last());
            // Retiring puts the car back at Reg2 plus Lift, facing 117.6729, stopped and with the
            // handbrake released.
            AssertAt(Reg2 + Lift, Car.Position);
            Assert.Equal(117.6729f, Car.Heading);
            Assert.Equal(0f, Car.Speed);
            Assert.False(Car.IsHandbrakeForcedOn);
            Assert.Equal(RegistrationBlips, BlipNames);
        }

        [Fact]
        public void J7_LeavingVehicle_DropsRaceOrCountdownAndBlipsComeBack()
        {
            Start();
            StartRace(Reg1);
            Assert.Equal("Rally Checkpoint", RaceBlip.Name);

            // Leaving the car drops the race, so all blips go. Re-entering brings the registration
            // blips and markers back, and no record is written.
            Host.Leave(Player);
            Tick();
            Assert.Empty(Host.Blips);
            Host.Enter(Player, Car);
            Tick();
            Assert.Equal(RegistrationBlips, BlipNames);
            Assert.Equal(2, Host.Markers.Count);
            Assert.Empty(File.ReadAllLines(RecordsFile));

            // Left during the countdown, the car is not kept on its forced handbrake.
            Car.Position = Reg1;
            // Leaving during the countdown must also release the forced handbrake.
            Press(Keys.Return);
            Host.Leave(Player);
            Tick();
            Host.Enter(Player, Car);
            Tick();
            Assert.False(Car.IsHandbrakeForcedOn);
        }

        [Fact]
        public void J8_Abort_RemovesAllBlips()
        {
            Start();
            Assert.NotEmpty(Host.Blips);
            Host.Abort(Script);
            Assert.Empty(Host.Blips);
        }
    }
}
