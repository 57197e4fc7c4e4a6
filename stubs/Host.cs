// Stand-in for the game and ScriptHookVDotNet v3, not the real API: the host's part.
// In the game the host runs the world and raises a script's events; here the example and the
// tests do that through this class, and read back what the script showed.
using System.Collections.Generic;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public static class Host
    {
        // Kept in the order shown until the world is made anew.
        public static readonly List<string> Notifications = new List<string>();
        public static readonly List<string> Subtitles = new List<string>();
        public static readonly List<string> Sounds = new List<string>();

        // Drawn in the current frame only: emptied when the next Tick starts.
        public static readonly List<string> Texts = new List<string>();
        public static readonly List<Marker> Markers = new List<Marker>();
        public static readonly Dictionary<Hash, float> Densities = new Dictionary<Hash, float>();

        public static Blip[] Blips { get { return World.Blips.ToArray(); } }

        /// <summary>Empties the world and what was shown, and puts a new player ped at the position.</summary>
        public static Ped NewWorld(Vector3 playerPosition)
        {
            World.Entities.Clear();
            World.Blips.Clear();
            Notifications.Clear();
            Subtitles.Clear();
            Sounds.Clear();
            Game.Player.Character = AddPed(playerPosition);
            return Game.Player.Character;
        }

        public static Vehicle AddVehicle(string displayName, Vector3 position)
        {
            var vehicle = new Vehicle { DisplayName = displayName, Position = position };
            World.Entities.Add(vehicle);
            return vehicle;
        }

        public static Ped AddPed(Vector3 position)
        {
            var ped = new Ped { Position = position };
            World.Entities.Add(ped);
            return ped;
        }

        public static void Enter(Ped ped, Vehicle vehicle) { ped.Seat = ped.LastVehicle = vehicle; }

        /// <summary>The ped gets out where the vehicle stands.</summary>
        public static void Leave(Ped ped)
        {
            ped.Position = ped.Position;
            ped.Seat = null;
        }

        public static void Tick(Script script)
        {
            Texts.Clear();
            Markers.Clear();
            Densities.Clear();
            script.RaiseTick();
        }

        public static void KeyDown(Script script, Keys key) { script.RaiseKeyDown(key); }
        public static void KeyUp(Script script, Keys key) { script.RaiseKeyUp(key); }
        public static void Abort(Script script) { script.RaiseAborted(); }
    }
}
