/*
 * An abstract xUnit base for the rally tests. Before each test it builds a stub world with the
 * player seated in a SULTAN. It then writes the records file, constructs RallyRaceScript, and
 * drives it through Host ticks and key events. The stage coordinates are shared so that tests can
 * compare positions against them. Test parallelization is turned off because Host and the records
 * file are shared by every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Rally;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rally.Tests
{
    /// <summary>Plays the host's part for one script: a world with the player in a car in town.</summary>
    public abstract class HostTest
    {
        protected static readonly Vector3 Reg1 = new Vector3(1232.444f, -283.1679f, 71.4158f);
        protected static readonly Vector3 Reg2 = new Vector3(1505.074f, 771.238f, 76.8182f);
        protected static readonly Vector3 Stage1Start = new Vector3(1274.442f, -278.0524f, 80.6878f);
        protected static readonly Vector3 Stage1Finish = new Vector3(1494.407f, 779.6018f, 77.0897f);
        protected static readonly Vector3 FirstCheckpoint = new Vector3(1308.034f, -265.5387f, 93.4797f);
        protected static readonly Vector3 LastCheckpoint = new Vector3(1549.636f, 870.6722f, 77.0395f);
        /// <summary>
        /// This is the height the tests expect the script to add when it places the car. J2
        /// compares against Stage1Start + Lift and J6 against Reg2 + Lift.
        /// </summary>
        protected static readonly Vector3 Lift = new Vector3(0f, 0f, 0.9f);

        protected static readonly string RecordsFile;

        protected readonly Ped Player;
        protected readonly Vehicle Car;
        /// <summary>
        /// This is assigned only by Start, so Tick or Press before Start hands the host a null
        /// script.
        /// </summary>
        protected RallyRaceScript Script;

        static HostTest()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The test path must end in tests/home. A real documents folder fails this check and
            // throws before any test can overwrite records there.
            if (Path.GetFileName(documents) != "home" || Path.GetFileName(Path.GetDirectoryName(documents)) != "tests")
                throw new InvalidOperationException("Run the tests with the README's command, which points HOME at tests/home.");
            RecordsFile = Path.Combine(documents, "GTA5_Rally_Records", "rally_records.txt");
        }

        protected HostTest()
        {
            // xUnit makes a new instance for each test, so every test starts from a fresh world
            // and car.
            Player = Host.NewWorld(new Vector3(200f, -900f, 30f));
            Car = Host.AddVehicle("SULTAN", Player.Position);
            Host.Enter(Player, Car);
        }

        /// <summary>Writes the records file the test needs, then starts the script with one Tick.</summary>
        protected void Start(params string[] records)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecordsFile));
            // The file is written before the script is constructed so the script reads these lines
            // on its first tick. Start() with no records writes an empty file, which clears
            // whatever an earlier test saved.
            File.WriteAllLines(RecordsFile, records);
            Script = new RallyRaceScript();
            Tick();
        }

        protected static string Record(string direction, string time, double ms, string vehicle)
        {
            // The milliseconds use invariant culture with one decimal, so 187450.0 becomes
            // "187450.0". This matches the "(\d+\.\d ms)" form that J5 expects the script to
            // write.
            return "[2026-01-01 10:00:00] Direction: " + direction + " | Time: " + time + " (" + ms.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ms) | Vehicle: " + vehicle;
        }

        protected void Tick() { Host.Tick(Script); }

        /// <summary>Ticks about 60 times a second for the given real time.</summary>
        protected void TickFor(double seconds)
        {
            // This waits by wall-clock time, not by tick count, so the number of ticks depends on
            // the machine. The 16 ms sleep gives roughly 60 ticks a second.
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Tick();
                Thread.Sleep(16);
            }
        }

        protected void Press(Keys key)
        {
            // Down and up are sent with no Tick between them, so the script sees a single key
            // press.
            Host.KeyDown(Script, key);
            Host.KeyUp(Script, key);
        }

        /// <summary>Drives onto a registration point, presses ENTER and waits out the countdown.</summary>
        protected void StartRace(Vector3 registration)
        {
            Car.Position = registration;
            Tick();
            Press(Keys.Return);
            // 5.05 seconds is just past the five-second countdown, so the race is running when
            // this returns.
            TickFor(5.05);
        }

        /// <summary>Drives onto each checkpoint blip in turn, a frame each, and returns how many were taken.</summary>
        protected int FollowCheckpoints()
        {
            int taken = 0;
            // The loop ends as soon as the only blip is no longer a checkpoint, for example when
            // it becomes "Rally Finish". It throws if there is not exactly one blip.
            for (; RaceBlip.Name == "Rally Checkpoint"; taken++)
            {
                Car.Position = RaceBlip.Position;
                Tick();
            }
            return taken;
        }

        protected static Blip RaceBlip { get { return Host.Blips.Single(); } }

        /// <summary>
        /// The names are sorted so that comparisons do not depend on the order in which the script
        /// created the blips.
        /// </summary>
        protected static string[] BlipNames { get { return Host.Blips.Select(b => b.Name).OrderBy(n => n).ToArray(); } }

        protected static void AssertAt(Vector3 expected, Vector3 actual)
        {
            // Positions count as equal within 0.01 units, which allows for float rounding.
            Assert.True(expected.DistanceTo(actual) < 0.01f, string.Format("expected ({0}, {1}, {2}), got ({3}, {4}, {5})", expected.X, expected.Y, expected.Z, actual.X, actual.Y, actual.Z));
        }
    }
}
