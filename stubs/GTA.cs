/*
 * Stand-in for the game's .NET script host (the GTA namespace), so that the script builds and runs
 * outside the game. It holds only the members the script calls, plus the few a host needs to run a
 * script: put vehicles into the world, raise Tick and raise Aborted. Subtitles are printed to the
 * console. It is not the game and does no game work of its own.
 */
using System;
using System.Collections.Generic;

namespace GTA
{
    /// <summary>
    /// Base class of a script. The host raises Tick every Interval ms and Aborted on unload.
    /// </summary>
    public abstract class Script
    {
        public int Interval { get; set; }

        public event EventHandler Tick;
        public event EventHandler Aborted;

        /// <summary>
        /// Host side: raises Tick once.
        /// </summary>
        public void RaiseTick()
        {
            EventHandler handler = Tick;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Host side: raises Aborted once, as when the scripts are unloaded.
        /// </summary>
        public void RaiseAborted()
        {
            EventHandler handler = Aborted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The world's vehicles, put there by the host.
    /// </summary>
    public static class World
    {
        private static readonly List<Vehicle> _vehicles = new List<Vehicle>();

        public static Vehicle[] GetAllVehicles()
        {
            return _vehicles.ToArray();
        }

        /// <summary>
        /// Host side: puts a vehicle with the given values into the world.
        /// </summary>
        public static Vehicle CreateVehicle(
            int handle,
            IntPtr memoryAddress,
            bool isCar,
            bool isQuadBike,
            int wheelCount)
        {
            Vehicle vehicle = new Vehicle(handle, memoryAddress, new Model(isCar, isQuadBike), wheelCount);
            _vehicles.Add(vehicle);
            return vehicle;
        }

        internal static void Remove(Vehicle vehicle)
        {
            _vehicles.Remove(vehicle);
        }
    }

    public sealed class Vehicle
    {
        private bool _exists = true;

        internal Vehicle(int handle, IntPtr memoryAddress, Model model, int wheelCount)
        {
            Handle = handle;
            MemoryAddress = memoryAddress;
            Model = model;
            Wheels = new VehicleWheelCollection(wheelCount);
        }

        public int Handle { get; private set; }
        public IntPtr MemoryAddress { get; private set; }
        public Model Model { get; private set; }
        public VehicleWheelCollection Wheels { get; private set; }

        public bool Exists()
        {
            return _exists;
        }

        /// <summary>
        /// Host side: takes the vehicle out of the world; it no longer exists.
        /// </summary>
        public void Delete()
        {
            _exists = false;
            World.Remove(this);
        }
    }

    public struct Model
    {
        public Model(bool isCar, bool isQuadBike)
            : this()
        {
            IsCar = isCar;
            IsQuadBike = isQuadBike;
        }

        public bool IsCar { get; private set; }
        public bool IsQuadBike { get; private set; }
    }

    public sealed class VehicleWheelCollection
    {
        internal VehicleWheelCollection(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }
}

namespace GTA.UI
{
    public static class Screen
    {
        /// <summary>
        /// Prints the subtitle text to the console in place of showing it in the game.
        /// </summary>
        public static void ShowSubtitle(string message, int duration)
        {
            Console.WriteLine("[subtitle " + duration + " ms] " + message);
        }
    }
}
