// Plays the host's part for Rally.RallyRaceScript on the stand-in in stubs/: it creates the
// script, raises its Tick about 60 times a second, and drives the player's car the way a player
// follows the map, onto the blips that the script shows. It prints what the script showed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Rally;

namespace RallyHost
{
    internal static class Program
    {
        private static RallyRaceScript _script;
        private static HashSet<string> _lastFrame = new HashSet<string>();
        private static int _notificationsRead, _subtitlesRead, _soundsRead;

        private static int Main(string[] args)
        {
            string stage = args.Length > 0 ? args[0] : "1";
            string carName = args.Length > 1 ? args[1] : "RALLYCAR";
            if (stage != "1" && stage != "2")
            {
                Console.Error.WriteLine("usage: mono RallyHost.exe [1|2] [car name]");
                return 2;
            }

            // The player sits in a car in town, away from the stage road.
            Ped player = Host.NewWorld(new Vector3(200f, -900f, 30f));
            Vehicle car = Host.AddVehicle(carName, player.Position);
            Host.Enter(player, car);

            _script = new RallyRaceScript();
            Frames(30);

            Blip registration = Host.Blips.FirstOrDefault(b => b.Name == "Mountain Rally " + stage + " Registration");
            if (registration == null)
            {
                Console.Error.WriteLine("The script shows no registration blip for stage " + stage + ".");
                return 1;
            }
            Console.WriteLine("> drive to the blip \"" + registration.Name + "\"");
            car.Position = registration.Position;
            Frames(30);

            Console.WriteLine("> press ENTER");
            Host.KeyDown(_script, Keys.Return);
            Host.KeyUp(_script, Keys.Return);

            // Follow the race blip until the script shows the registration blips again.
            bool raced = false;
            for (int frame = 0; frame < 60 * 60; frame++)
            {
                Frames(1);
                Blip[] blips = Host.Blips;
                Blip target = blips.FirstOrDefault(b => !b.Name.EndsWith("Registration"));
                if (target != null)
                {
                    raced = true;
                    car.Position = target.Position;
                }
                else if (raced && blips.Length > 0)
                {
                    break;
                }
            }
            Frames(30);

            Host.Abort(_script);
            string records = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GTA5_Rally_Records", "rally_records.txt");
            Console.WriteLine("records file: " + records);
            if (File.Exists(records)) Console.WriteLine(File.ReadLines(records).Last());
            return raced ? 0 : 1;
        }

        /// <summary>Raises Tick for the given number of frames, printing each line of what the
        /// script showed that it did not show in the frame before.</summary>
        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Host.Tick(_script);
                var frame = new List<string>();
                frame.AddRange(Host.Subtitles.Skip(_subtitlesRead).Select(s => "subtitle: " + s));
                frame.AddRange(Host.Notifications.Skip(_notificationsRead).Select(n => "notification: " + n));
                frame.AddRange(Host.Sounds.Skip(_soundsRead).Select(s => "sound: " + s));
                frame.AddRange(Host.Texts.Select(t => "text: " + t));
                _notificationsRead = Host.Notifications.Count;
                _subtitlesRead = Host.Subtitles.Count;
                _soundsRead = Host.Sounds.Count;

                foreach (string line in frame.Where(l => !_lastFrame.Contains(l))) Console.WriteLine(line);
                _lastFrame = new HashSet<string>(frame);
                Thread.Sleep(16);
            }
        }
    }
}
