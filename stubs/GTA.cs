// Stand-in for the game and ScriptHookVDotNet v3, not the real API.
// Only the members that src/ calls, written from those calls: a world of entities and blips
// that the script reads and changes, with the host's part in Host.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        internal void RaiseKeyDown(Keys key) { KeyDown?.Invoke(this, new KeyEventArgs(key)); }
        internal void RaiseKeyUp(Keys key) { KeyUp?.Invoke(this, new KeyEventArgs(key)); }
        internal void RaiseAborted() { Aborted?.Invoke(this, EventArgs.Empty); }
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();
    }

    public sealed class Player
    {
        public Ped Character { get; internal set; }
    }

    public abstract class Entity
    {
        private Vector3 _position;

        public virtual Vector3 Position { get { return _position; } set { _position = value; } }
        public float Heading { get; set; }

        public bool Exists() { return World.Entities.Contains(this); }
        public void Delete() { World.Entities.Remove(this); }
    }

    public sealed class Ped : Entity
    {
        /// <summary>The vehicle this ped sits in, set by Host.Enter and cleared by Host.Leave.</summary>
        internal Vehicle Seat;

        public Vehicle CurrentVehicle { get { return Seat; } }
        /// <summary>The vehicle this ped last sat in, kept after it gets out.</summary>
        public Vehicle LastVehicle { get; internal set; }
        public bool IsPlayer { get { return Game.Player.Character == this; } }
        public bool IsInVehicle() { return Seat != null && Seat.Exists(); }

        /// <summary>A ped in a vehicle is where the vehicle is.</summary>
        public override Vector3 Position
        {
            get { return IsInVehicle() ? Seat.Position : base.Position; }
            set { base.Position = value; }
        }
    }

    public sealed class Vehicle : Entity
    {
        public float Speed { get; set; }
        public bool IsHandbrakeForcedOn { get; set; }
        public string DisplayName { get; internal set; }
        public Model Model { get; }
    }

    public struct Model
    {
        public int Hash { get; }
    }

    public enum BlipColor { Red = 1 }
    public enum BlipSprite { Standard = 1, RaceFinish = 2 }
    public enum MarkerType { VerticalCylinder }

    public sealed class Blip
    {
        internal Blip(Vector3 position) { Position = position; }

        public Vector3 Position { get; }
        public BlipSprite Sprite { get; set; }
        public string Name { get; set; }
        public BlipColor Color { get; set; }
        public float Scale { get; set; }
        public bool ShowRoute { get; set; }

        public bool Exists() { return World.Blips.Contains(this); }
        public void Delete() { World.Blips.Remove(this); }
    }

    /// <summary>A marker drawn in one frame.</summary>
    public sealed class Marker
    {
        internal Marker(Vector3 position) { Position = position; }

        public Vector3 Position { get; }
    }

    public static class World
    {
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();

        public static Vehicle[] GetAllVehicles() { return Entities.OfType<Vehicle>().ToArray(); }
        public static Ped[] GetAllPeds() { return Entities.OfType<Ped>().ToArray(); }

        public static Blip CreateBlip(Vector3 position)
        {
            var blip = new Blip(position);
            Blips.Add(blip);
            return blip;
        }

        public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, Color color, bool bobUpAndDown)
        {
            Host.Markers.Add(new Marker(pos));
        }
    }
}
