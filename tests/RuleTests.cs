/*
 * These facts check the rules behind the jobs. They cover how lines of the records file are read
 * and ranked and which record tag a finish time earns. They also cover which stage a registration
 * point picks, the stage's reversed checkpoint order, and when ENTER starts nothing. RecordTag
 * reaches the private EvaluateAndTriggerNewRecordPopup by reflection, so renaming it or changing
 * its parameters breaks these tests when they run, not when they compile.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

namespace Rally.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests : HostTest
    {
        [Fact]
        public void RecordsFile_LegacyLabelsCount_BadLinesSkipped_BestPerStageAndCar()
        {
            // FORWARD counts as stage 1 and REVERSE as stage 2. Lines with a blank vehicle, with
            // fields out of order, with no ms part, or that are not records at all are skipped.
            // That leaves 01:50.00 BANSHEE as the stage 1 best and 02:00.00 as the SULTAN car
            // time. "sultan" at 00:20.00 beats 00:25.00 on stage 2 and also counts for the car.
            Start(
                Record("FORWARD", "02:00.00", 120000.0, "SULTAN"),
                Record("MOUNTAIN RALLY 1", "01:50.00", 110000.0, "BANSHEE"),
                Record("MOUNTAIN RALLY 1", "01:00.00", 60000.0, " "),
                "[2026-01-01 10:00:00] Time: 00:30.00 (30000.0 ms) | Direction: MOUNTAIN RALLY 1 | Vehicle: SULTAN",
                "[2026-01-01 10:00:00] Direction: MOUNTAIN RALLY 1 | Time: 00:40.00 | Vehicle: SULTAN",
                "not a record",
                Record("REVERSE", "00:20.00", 20000.0, "sultan"),
                Record("MOUNTAIN RALLY 2", "00:25.00", 25000.0, "SULTAN"));

            Car.Position = Reg1;
            Tick();
            Assert.Equal(new[] { "MOUNTAIN RALLY 1", "Track Best: 01:50.00 (BANSHEE)", "Car (SULTAN): 02:00.00" }, Host.Texts);

            Car.Position = Reg2;
            Tick();
            Assert.Equal(new[] { "MOUNTAIN RALLY 2", "Track Best: 00:20.00 (sultan)", "Car (SULTAN): 00:20.00" }, Host.Texts);
        }

        [Fact]
        public void RecordTag_TrackAndCar_CarOnly_None_EqualTimeIsNoRecord()
        {
            Start(Record("MOUNTAIN RALLY 1", "01:40.00", 100000.0, "BANSHEE"), Record("MOUNTAIN RALLY 1", "02:00.00", 120000.0, "SULTAN"));

            // With a 100000 ms BANSHEE best and a 120000 ms SULTAN best, 90000 beats both and
            // 110000 beats only the car. 130000 beats neither, and BANSHEE at exactly 100000 is no
            // record.
            Assert.Equal("NEW TRACK & CAR RECORD", RecordTag("SULTAN", 90000.0));
            Assert.Equal("NEW CAR RECORD", RecordTag("SULTAN", 110000.0));
            // The evaluation also queues the popup, whose first line shows on the next tick.
            Tick();
            Assert.Equal("NEW CAR RECORD!", Host.Texts.First());
            Assert.Null(RecordTag("SULTAN", 130000.0));
            Assert.Null(RecordTag("BANSHEE", 100000.0));
        }

        private string RecordTag(string car, double totalMs)
        {
            // The final null fills the out parameter. Reflection's Invoke writes the tag back into
            // args[4].
            var args = new object[] { RallyEventType.MountainRally1, car, "00:00.00", totalMs, null };
            typeof(RallyRaceScript).GetMethod("EvaluateAndTriggerNewRecordPopup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Script, args);
            return (string)args[4];
        }

        [Fact]
        public void Stage2_NearerPointPicksIt_RunsReversedFromStage1Finish_CheckpointsOnlyInOrder()
        {
            Start();
            // A point 9 units north of Reg2 lies nearer Reg2 than Reg1, so stage 2 is chosen.
            StartRace(Reg2 + new Vector3(0f, 9f, 0f));
            Assert.Equal("~g~MOUNTAIN RALLY 2~w~ starting in 5s...", Host.Notifications.Single());
            AssertAt(Stage1Finish + Lift, Car.Position);
            Assert.Equal(323.4222f, Car.Heading, 3);

            AssertAt(LastCheckpoint, RaceBlip.Position);
            var secondCheckpoint = new Vector3(1614.519f, 971.3905f, 95.3758f);
            // Driving onto the second checkpoint first does not advance the race.
            Car.Position = secondCheckpoint;
            Tick();
            AssertAt(LastCheckpoint, RaceBlip.Position);

            Car.Position = LastCheckpoint;
            Tick();
            AssertAt(secondCheckpoint, RaceBlip.Position);
            // The remaining 28 checkpoints, 29 in all, lead back to Stage1Start, which is stage
            // 2's finish.
            Assert.Equal(28, FollowCheckpoints());
            AssertAt(Stage1Start, RaceBlip.Position);
        }

        [Fact]
        public void Enter_AwayFromPoint_OnFoot_OrDuringCountdown_StartsNothing()
        {
            Start();
            // At 10.5 units the car is outside the zone, so ENTER does nothing.
            Car.Position = Reg1 + new Vector3(10.5f, 0f, 0f);
            Press(Keys.Return);
            Assert.Empty(Host.Notifications);

            Car.Position = Reg1;
            Host.Leave(Player);
            Tick();
            Press(Keys.Return);
            Assert.Empty(Host.Notifications);

            Host.Enter(Player, Car);
            Tick();
            Press(Keys.Return);
            Car.Position = Reg1;
            // A second ENTER during the countdown is ignored. Only one notification appears, and
            // the car is not moved back to the stage start.
            Press(Keys.Return);
            Assert.Single(Host.Notifications);
            AssertAt(Reg1, Car.Position);
        }
    }
}
