/*
 * AllCars4x4Core with the real HandlingMemory and ScriptVehicleProbe, behind the helper library
 * check, through the test double of the library in Rig.cs.
 */
using System;
using System.Collections.Generic;

using GTA;
using Xunit;

namespace AllCars4x4.Tests
{
    /// <summary>
    /// These tests run AllCars4x4Core.Apply and RestoreAll through Rig, then read the results from
    /// ApplySummary, from the fake library's call counters and from the bias floats in the blocks.
    /// Every test but the last creates its Rig in a using block, so the unmanaged blocks are freed
    /// when the test ends.
    /// </summary>
    public sealed class CoreTests
    {
        [Fact]
        public void PatchesOnlyNewFourWheeledCarsAndQuads()
        {
            using (Rig rig = new Rig())
            {
                // Of the six vehicles, only car, quad and otherReplacement should count as
                // targets. sixWheels breaks the four-wheel rule, bike is neither a car nor a quad,
                // and noAddress has a zero memory address, so these three count as non-targets.
                IVehicleInfo car = rig.Vehicle(1, true, false, 4);
                IVehicleInfo quad = rig.Vehicle(2, false, true, 4);
                IVehicleInfo sixWheels = rig.Vehicle(3, true, false, 6);
                IVehicleInfo bike = rig.Vehicle(4, false, false, 4);
                IVehicleInfo noAddress = rig.Vehicle(5, IntPtr.Zero, true, false, 4);
                IVehicleInfo otherReplacement = rig.Vehicle(6, true, false, 4);
                // Handle 6 already has a replacement block that the core did not create. The core
                // should skip it and leave that block's 0.7 front bias unchanged.
                IntPtr othersBlock = rig.Block(0.7f, 1.3f);
                rig.Library.Replacements[6] = othersBlock;

                ApplySummary summary = rig.Core.Apply(new List<IVehicleInfo>
                {
                    car, quad, sixWheels, bike, noAddress, otherReplacement
                });

                Assert.Equal(3, summary.TargetVehicles);
                Assert.Equal(3, summary.NonTargetVehicles);
                // The two new patches are car and quad, so the fake sees exactly two Enable calls.
                Assert.Equal(2, summary.NewlyPatched);
                Assert.Equal(1, summary.SkippedExistingReplacement);
                Assert.Equal(0, summary.Failed);
                Assert.Equal(2, rig.Core.ManagedVehicleCount);
                Assert.Equal(2, rig.Library.EnableCalls);
                IntPtr replacement = rig.Library.Replacements[1];
                // The core writes 1.0 into both bias floats of the copy that Enable handed out,
                // while the vehicle's original block keeps its 0.4.
                Assert.Equal(1.0f, Rig.Bias(replacement, Rig.Front));
                Assert.Equal(1.0f, Rig.Bias(replacement, Rig.Rear));
                Assert.Equal(Rig.OriginalFront, Rig.Bias(rig.Library.Originals[1], Rig.Front));
                Assert.Equal(0.7f, Rig.Bias(othersBlock, Rig.Front));
            }
        }

        [Fact]
        public void FailsWithoutASeparateReplacementForTheSameVehicle()
        {
            using (Rig rig = new Rig())
            {
                // The core must reject the Enable result for each vehicle here: a success with a
                // zero pointer, a vehicle whose snapshot address no longer matches, a replacement
                // that is the original block itself, and a refusal that still hands out a pointer.
                IVehicleInfo zeroPointer = rig.Vehicle(1, true, false, 4);
                rig.Library.ZeroOnEnable.Add(1);
                IVehicleInfo moved = rig.Vehicle(2, true, false, 4);
                // Using the same handle again replaces the snapshot entry with a vehicle at
                // 0x90000. Meanwhile, moved still carries the default address 0x10200, so the
                // probe and the vehicle info disagree.
                rig.Vehicle(2, new IntPtr(0x90000), true, false, 4);
                IVehicleInfo sameAsOriginal = rig.Vehicle(3, true, false, 4);
                rig.Library.OriginalOnEnable.Add(3);
                IVehicleInfo refused = rig.Vehicle(4, true, false, 4);
                rig.Library.RefuseOnEnable.Add(4);

                ApplySummary summary = rig.Core.Apply(new List<IVehicleInfo>
                {
                    zeroPointer, moved, sameAsOriginal, refused
                });

                Assert.Equal(4, summary.Failed);
                Assert.Equal(0, summary.NewlyPatched);
                Assert.Equal(0, rig.Core.ManagedVehicleCount);
                // Disable undoes only a successful Enable of a vehicle the probe still maps to its address.
                Assert.Equal(1, rig.Library.DisableCalls);
                // The one Disable call went to handle 3, since its replacement entry is gone. Its
                // original block still reads 0.4, so the core wrote nothing into a block that is
                // the original.
                Assert.False(rig.Library.Replacements.ContainsKey(3));
                Assert.Equal(Rig.OriginalFront, Rig.Bias(rig.Library.Originals[3], Rig.Front));
            }
        }

        [Fact]
        public void NextApplyMaintainsCountsOverridesAndFollowsChanges()
        {
            using (Rig rig = new Rig())
            {
                // The first Apply patches handles 1 to 6. The changes below then set up one case
                // for each summary counter in the second Apply.
                List<IVehicleInfo> vehicles = rig.Cars(6);
                Assert.Equal(6, rig.Core.Apply(vehicles).NewlyPatched);

                // 1 left alone; 2 changed from outside; 3 taken over by another replacement;
                // 4 lost its replacement; 5 and 6 are handles reused for other vehicles, 5 with
                // data and 6 without.
                IntPtr changed = rig.Library.Replacements[2];
                Rig.SetBias(changed, 0.5f, 1.0f);
                // A fresh block under handle 3 stands for a replacement the core did not create,
                // even though its values already match the patch.
                rig.Library.Replacements[3] = rig.Block(1.0f, 1.0f);
                rig.Library.Replacements.Remove(4);
                // Handle 5 comes back at another address while the library still holds its
                // replacement, so it should be skipped as a reused handle. Handle 6 lost its
                // replacement first, so it is patched as a new vehicle.
                vehicles[4] = rig.Vehicle(5, new IntPtr(0x95000), true, false, 4);
                rig.Library.Replacements.Remove(6);
                vehicles[5] = rig.Vehicle(6, new IntPtr(0x96000), true, false, 4);

                ApplySummary summary = rig.Core.Apply(vehicles);

                // Expected outcome per handle: 1 is already patched, 2 is an external override, 3
                // is skipped for another replacement, 5 is skipped as reused, and 4 and 6 are
                // newly patched.
                Assert.Equal(1, summary.AlreadyPatched);
                Assert.Equal(1, summary.ExternalOverrides);
                Assert.Equal(1, summary.SkippedExistingReplacement);
                Assert.Equal(1, summary.SkippedReusedHandle);
                Assert.Equal(2, summary.NewlyPatched);
                Assert.Equal(0, summary.Failed);
                Assert.Equal(4, rig.Core.ManagedVehicleCount);
                // The value set from outside stays in place; the core does not write 1.0 over it.
                Assert.Equal(0.5f, Rig.Bias(changed, Rig.Front));
                Assert.Equal(1.0f, Rig.Bias(rig.Library.Replacements[6], Rig.Front));

                // A flagged override stays counted even when the values come back to 1.0.
                Rig.SetBias(changed, 1.0f, 1.0f);
                Assert.Equal(1, rig.Core.Apply(vehicles).ExternalOverrides);
            }
        }

        [Fact]
        public void LibraryExceptionStopsTheCore()
        {
            using (Rig rig = new Rig())
            {
                // Enable throws for handle 2 after handle 1 has been patched. The fake counts the
                // call before throwing, so EnableCalls reaches 2.
                IVehicleInfo patched = rig.Vehicle(1, true, false, 4);
                IVehicleInfo throwing = rig.Vehicle(2, true, false, 4);
                rig.Library.ThrowOnEnable.Add(2);

                ApplySummary summary = rig.Core.Apply(new List<IVehicleInfo> { patched, throwing });

                // The exception marks the library as unavailable and is kept as LastError, in the
                // form of type name and message. The vehicle counts as one failure.
                Assert.True(summary.HandlingReplacementUnavailable);
                Assert.Equal("System.InvalidOperationException: library failed", summary.LastError);
                Assert.Equal(1, summary.Failed);

                IVehicleInfo later = rig.Vehicle(3, true, false, 4);
                // After that the core stays stopped. A later Apply counts no targets and makes no
                // Enable call for handle 3, and RestoreAll makes no Disable call, so handle 1
                // keeps its 1.0 patch.
                ApplySummary laterSummary = rig.Core.Apply(new List<IVehicleInfo> { patched, later });
                rig.Core.RestoreAll();

                Assert.True(laterSummary.HandlingReplacementUnavailable);
                Assert.Equal(summary.LastError, laterSummary.LastError);
                Assert.Equal(0, laterSummary.TargetVehicles);
                Assert.Equal(2, rig.Library.EnableCalls);
                Assert.Equal(0, rig.Library.DisableCalls);
                Assert.Equal(1.0f, Rig.Bias(rig.Library.Replacements[1], Rig.Front));
            }

            // A lookup that throws for a reused handle stops the core before the next vehicle.
            using (Rig rig = new Rig())
            {
                // Handle 1 is patched and then comes back at 0x91000, so Apply looks up its
                // handling data, and that lookup now throws. Handle 2 after it is never enabled:
                // the single Enable call is the one from the first Apply.
                rig.Core.Apply(rig.Cars(1));
                rig.Library.ThrowOnData.Add(1);
                IVehicleInfo reused = rig.Vehicle(1, new IntPtr(0x91000), true, false, 4);
                IVehicleInfo next = rig.Vehicle(2, true, false, 4);

                ApplySummary summary = rig.Core.Apply(new List<IVehicleInfo> { reused, next });

                Assert.True(summary.HandlingReplacementUnavailable);
                Assert.Equal(0, summary.NewlyPatched);
                Assert.Equal(1, rig.Library.EnableCalls);
            }
        }

        [Fact]
        public void RestoreAllUndoesOwnPatchesOfVehiclesStillThere()
        {
            using (Rig rig = new Rig())
            {
                List<IVehicleInfo> vehicles = rig.Cars(3);
                rig.Core.Apply(vehicles);
                IntPtr restored = rig.Library.Replacements[1];
                IntPtr changed = rig.Library.Replacements[2];
                IntPtr gone = rig.Library.Replacements[3];
                // Vehicle 2 gets a change from outside and vehicle 3 leaves the world, so
                // RestoreAll has one vehicle of each kind to handle.
                Rig.SetBias(changed, 0.5f, 1.0f);
                rig.KnownVehicles[3].Delete();

                rig.Core.RestoreAll();

                // Only the unchanged patch gets its original 0.4 and 1.6 back. The outside value
                // 0.5 stays, and the deleted vehicle's block keeps 1.0 along with its library
                // entry. The two Disable calls therefore went to handles 1 and 2.
                Assert.Equal(Rig.OriginalFront, Rig.Bias(restored, Rig.Front));
                Assert.Equal(Rig.OriginalRear, Rig.Bias(restored, Rig.Rear));
                Assert.Equal(0.5f, Rig.Bias(changed, Rig.Front));
                Assert.Equal(1.0f, Rig.Bias(gone, Rig.Front));
                Assert.Equal(2, rig.Library.DisableCalls);
                Assert.True(rig.Library.Replacements.ContainsKey(3));
                Assert.Equal(0, rig.Core.ManagedVehicleCount);
            }
        }

        [Fact]
        public void ProbeAnswersOnlyForExistingSnapshotVehiclesWithAnAddress()
        {
            // The snapshot holds one existing vehicle with an address, one deleted vehicle and one
            // with a zero address. Handle 4 is not in it at all.
            Dictionary<int, Vehicle> snapshot = new Dictionary<int, Vehicle>();
            snapshot[1] = World.CreateVehicle(1, new IntPtr(0x1000), true, false, 4);
            snapshot[2] = World.CreateVehicle(2, new IntPtr(0x2000), true, false, 4);
            snapshot[2].Delete();
            snapshot[3] = World.CreateVehicle(3, IntPtr.Zero, true, false, 4);
            ScriptVehicleProbe probe = new ScriptVehicleProbe(snapshot);
            IntPtr address;

            Assert.True(probe.TryGetCurrentAddress(1, out address));
            Assert.Equal(new IntPtr(0x1000), address);
            Assert.False(probe.TryGetCurrentAddress(4, out address));
            Assert.False(probe.TryGetCurrentAddress(2, out address));
            // A false answer leaves the out address at zero.
            Assert.False(probe.TryGetCurrentAddress(3, out address));
            Assert.Equal(IntPtr.Zero, address);
        }
    }
}
