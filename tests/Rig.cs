/*
 * Test double of the helper library, and a rig that joins it to the real AllCars4x4Core,
 * HandlingMemory and ScriptVehicleProbe over stand-in vehicles and blocks of unmanaged memory.
 * Each vehicle has an original handling block; Enable gives it a separate copy, as the library
 * does, unless the test asks for a zero pointer, the original itself, a refusal that still hands out
 * a pointer, or an exception; a lookup of handling data can throw too.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using GTA;

namespace AllCars4x4.Tests
{
    /// <summary>
    /// Answers the core from two dictionaries keyed by vehicle handle: Originals holds each
    /// vehicle's original block, and Replacements the block currently reported as its replacement.
    /// The five sets pick a special answer for each handle.
    /// </summary>
    internal sealed class FakeHandlingReplacement : IHandlingReplacement
    {
        public readonly Dictionary<int, IntPtr> Originals = new Dictionary<int, IntPtr>();
        public readonly Dictionary<int, IntPtr> Replacements = new Dictionary<int, IntPtr>();
        public readonly HashSet<int> ZeroOnEnable = new HashSet<int>();
        public readonly HashSet<int> OriginalOnEnable = new HashSet<int>();
        public readonly HashSet<int> RefuseOnEnable = new HashSet<int>();
        public readonly HashSet<int> ThrowOnEnable = new HashSet<int>();
        public readonly HashSet<int> ThrowOnData = new HashSet<int>();
        public int EnableCalls;
        public int DisableCalls;
        /// <summary>
        /// Set by Rig's constructor. It makes the separate copy that a normal Enable hands out.
        /// </summary>
        public Func<IntPtr, IntPtr> CopyBlock;

        public bool Enable(int vehicleHandle, out IntPtr replacementHandling)
        {
            // The call is counted before any check, so an Enable that throws still shows up in
            // EnableCalls.
            EnableCalls++;
            if (ThrowOnEnable.Contains(vehicleHandle))
                throw new InvalidOperationException("library failed");

            replacementHandling = IntPtr.Zero;
            // Reports success with a zero pointer and records no replacement.
            if (ZeroOnEnable.Contains(vehicleHandle))
                return true;

            // A refusal returns false yet still hands out the original block, and records nothing.
            if (RefuseOnEnable.Contains(vehicleHandle))
            {
                replacementHandling = Originals[vehicleHandle];
                return false;
            }

            // The normal case copies the original's two bias floats into a new block, while
            // OriginalOnEnable hands out the original block itself. Either way the pointer is
            // recorded as the replacement. A handle with no entry in Originals makes the lookup
            // throw.
            replacementHandling = OriginalOnEnable.Contains(vehicleHandle)
                ? Originals[vehicleHandle]
                : CopyBlock(Originals[vehicleHandle]);
            Replacements[vehicleHandle] = replacementHandling;
            return true;
        }

        public bool Disable(int vehicleHandle, out IntPtr currentHandling)
        {
            DisableCalls++;
            // Hands out the current replacement, or zero when there is none. Returns true only if
            // an entry was removed.
            Replacements.TryGetValue(vehicleHandle, out currentHandling);
            return Replacements.Remove(vehicleHandle);
        }

        public bool GetHandlingData(
            int vehicleHandle,
            out IntPtr originalHandling,
            out IntPtr replacementHandling)
        {
            if (ThrowOnData.Contains(vehicleHandle))
                throw new InvalidOperationException("library failed");

            // The original comes out as zero for an unknown handle. The return value says only
            // whether a replacement is recorded.
            Originals.TryGetValue(vehicleHandle, out originalHandling);
            return Replacements.TryGetValue(vehicleHandle, out replacementHandling);
        }
    }

    /// <summary>
    /// Builds the core from the fake library, a real HandlingMemory and a ScriptVehicleProbe over
    /// KnownVehicles. It owns every block it allocates until Dispose.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// Byte offsets of the two bias floats inside a block. The rear one ends at 0x4C + 4 =
        /// 0x50, which is the block size.
        /// </summary>
        public const int Front = 0x48;
        public const int Rear = 0x4C;
        public const float OriginalFront = 0.4f;
        public const float OriginalRear = 1.6f;

        public readonly FakeHandlingReplacement Library = new FakeHandlingReplacement();
        public readonly Dictionary<int, Vehicle> KnownVehicles = new Dictionary<int, Vehicle>();
        public readonly AllCars4x4Core Core;
        private readonly List<IntPtr> _blocks = new List<IntPtr>();

        public Rig()
        {
            // KnownVehicles itself is passed as the probe's snapshot, and tests change its entries
            // later.
            Core = new AllCars4x4Core(
                Library, new HandlingMemory(), new ScriptVehicleProbe(KnownVehicles));
            Library.CopyBlock = delegate(IntPtr source)
            {
                // The copy goes through Block, so Dispose frees it like any other block.
                return Block(Bias(source, Front), Bias(source, Rear));
            };
        }

        /// <summary>
        /// Puts a vehicle into the world and the tick's snapshot, with its own original block.
        /// </summary>
        public IVehicleInfo Vehicle(int handle, bool isCar, bool isQuadBike, int wheelCount)
        {
            // The default address is 0x10000 plus 0x100 per handle, so handle 2 sits at 0x10200
            // and each handle gets its own address.
            return Vehicle(handle, new IntPtr(0x10000 + handle * 0x100), isCar, isQuadBike, wheelCount);
        }

        public IVehicleInfo Vehicle(int handle, IntPtr address, bool isCar, bool isQuadBike, int wheelCount)
        {
            // Calling again with a handle replaces its snapshot entry but keeps its original
            // block. This is how tests give an old handle a new address, while World keeps the
            // earlier vehicle in its list too.
            KnownVehicles[handle] = World.CreateVehicle(handle, address, isCar, isQuadBike, wheelCount);
            if (!Library.Originals.ContainsKey(handle))
                Library.Originals[handle] = Block(OriginalFront, OriginalRear);
            // The returned info carries the values given here, which can differ from the snapshot
            // once the handle is reused.
            return new ScriptVehicleInfo(handle, address, isCar, isQuadBike, wheelCount);
        }

        /// <summary>
        /// Four-wheeled cars with handles 1 to count.
        /// </summary>
        public List<IVehicleInfo> Cars(int count)
        {
            List<IVehicleInfo> cars = new List<IVehicleInfo>();
            for (int handle = 1; handle <= count; handle++)
                cars.Add(Vehicle(handle, true, false, 4));
            return cars;
        }

        public IntPtr Block(float front, float rear)
        {
            // Only the two bias floats are written. The other bytes are left as AllocHGlobal
            // returns them.
            IntPtr block = Marshal.AllocHGlobal(0x50);
            _blocks.Add(block);
            SetBias(block, front, rear);
            return block;
        }

        public static void SetBias(IntPtr block, float front, float rear)
        {
            // Each float is stored as its bit pattern, because Marshal has no write method for
            // floats.
            Marshal.WriteInt32(block, Front, BitConverter.SingleToInt32Bits(front));
            Marshal.WriteInt32(block, Rear, BitConverter.SingleToInt32Bits(rear));
        }

        public static float Bias(IntPtr block, int offset)
        {
            return BitConverter.Int32BitsToSingle(Marshal.ReadInt32(block, offset));
        }

        public void Dispose()
        {
            // Frees every block, including the originals and copies the fake still holds, so none
            // of those pointers are valid after Dispose.
            foreach (IntPtr block in _blocks)
                Marshal.FreeHGlobal(block);
        }
    }
}
