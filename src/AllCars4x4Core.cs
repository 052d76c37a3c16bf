/*
 * Decides which vehicles get an equal drive split and keeps a record for each handle so it can
 * maintain, drop or undo each patch. Apply filters the targets, then either checks an existing
 * record or patches a new vehicle. To patch, it asks the helper library for a per-vehicle handling
 * replacement, writes 1.0 into that copy's front and rear bias fields, and saves the previous
 * values. Records are keyed by script handle but also store the vehicle address; this address is
 * compared with the snapshot or re-checked through the probe, so a reused handle is not written
 * through. Any exception the core catches sets it unavailable, after which Apply and RestoreAll
 * return without doing anything.
 */
using System;
using System.Collections.Generic;

namespace AllCars4x4
{
    /// <summary>
    /// Plain vehicle values the core bases its decisions on; the core never holds the game objects.
    /// </summary>
    public interface IVehicleInfo
    {
        int Handle { get; }
        IntPtr VehicleAddress { get; }
        bool IsCar { get; }
        bool IsQuadBike { get; }
        int WheelCount { get; }
    }

    /// <summary>
    /// Calls into the helper library, each keyed by script handle; each returns success and passes
    /// out handling pointers.
    /// </summary>
    public interface IHandlingReplacement
    {
        bool Enable(int vehicleHandle, out IntPtr replacementHandling);
        bool Disable(int vehicleHandle, out IntPtr currentHandling);
        bool GetHandlingData(
            int vehicleHandle,
            out IntPtr originalHandling,
            out IntPtr replacementHandling);
    }

    /// <summary>
    /// Raw float access at a byte offset from a handling block pointer.
    /// </summary>
    public interface IHandlingMemory
    {
        float ReadFloat(IntPtr handling, int offset);
        void WriteFloat(IntPtr handling, int offset, float value);
    }

    // Resolves a script handle only when it is still present in the current
    // world pool.
    public interface IVehicleProbe
    {
        bool TryGetCurrentAddress(int handle, out IntPtr address);
    }

    /// <summary>
    /// Counters for one Apply call, created fresh each time; only the unavailable flag and the last
    /// error copy the core's persistent state.
    /// </summary>
    public sealed class ApplySummary
    {
        public int TargetVehicles;
        public int NonTargetVehicles;
        public int NewlyPatched;
        public int AlreadyPatched;
        public int SkippedExistingReplacement;
        public int SkippedReusedHandle;
        public int ExternalOverrides;
        public int Failed;
        public bool HandlingReplacementUnavailable;
        public string LastError;
    }

    /// <summary>
    /// Holds what is needed to check or undo one patch: the address ties it to one entity, the two
    /// pointers identify the replacement pair seen at patch time, and the floats are the bias
    /// values before the write.
    /// </summary>
    internal sealed class PatchRecord
    {
        public IntPtr VehicleAddress;
        public IntPtr OriginalHandling;
        public IntPtr ReplacedHandling;
        public float OriginalFront;
        public float OriginalRear;
        /// <summary>
        /// Set once the bias values are found changed away from 1.0 after patching; from then on
        /// the vehicle is only counted.
        /// </summary>
        public bool ExternalOverride;
    }

    public sealed class AllCars4x4Core
    {
        /// <summary>
        /// Byte offsets of the front and rear drive bias floats inside a handling block, used by
        /// every read and write here.
        /// </summary>
        private const int DriveBiasFrontOffset = 0x48;
        private const int DriveBiasRearOffset = 0x4C;
        /// <summary>
        /// This code treats both fields at 1.0 as the equal split.
        /// </summary>
        private const float EqualSplitInternalValue = 1.0f;
        /// <summary>
        /// Tolerance for float comparisons: for example, 0.99995 counts as 1.0 and 0.9998 does not.
        /// </summary>
        private const float FloatTolerance = 0.0001f;

        private readonly IHandlingReplacement _handlingReplacement;
        private readonly IHandlingMemory _memory;
        private readonly IVehicleProbe _vehicleProbe;
        /// <summary>
        /// Set on the first caught exception and never cleared.
        /// </summary>
        private bool _handlingReplacementUnavailable;
        /// <summary>
        /// Patched vehicles by script handle. An entry is removed when its handle is reused or
        /// another replacement takes over, and all entries are cleared after a complete restore.
        /// </summary>
        private readonly Dictionary<int, PatchRecord> _patched =
            new Dictionary<int, PatchRecord>();
        private string _lastError = string.Empty;

        public AllCars4x4Core(
            IHandlingReplacement handlingReplacement,
            IHandlingMemory memory,
            IVehicleProbe vehicleProbe)
        {
            _handlingReplacement = handlingReplacement;
            _memory = memory;
            _vehicleProbe = vehicleProbe;
        }

        public int ManagedVehicleCount
        {
            get { return _patched.Count; }
        }

        /// <summary>
        /// A target has a non-zero address, a car or quad model, and exactly four wheels; a
        /// six-wheeled car, for example, is not a target.
        /// </summary>
        public static bool IsTarget(IVehicleInfo vehicle)
        {
            return vehicle != null &&
                   vehicle.VehicleAddress != IntPtr.Zero &&
                   ((vehicle.IsCar || vehicle.IsQuadBike) &&
                    vehicle.WheelCount == 4);
        }

        public ApplySummary Apply(IEnumerable<IVehicleInfo> vehicles)
        {
            ApplySummary summary = new ApplySummary();
            // Filled in from the persistent state first, so the early return below still reports
            // the reason.
            summary.HandlingReplacementUnavailable = _handlingReplacementUnavailable;
            summary.LastError = _lastError;

            if (_handlingReplacementUnavailable)
                return summary;

            foreach (IVehicleInfo vehicle in vehicles)
            {
                if (!IsTarget(vehicle))
                {
                    summary.NonTargetVehicles++;
                    continue;
                }

                summary.TargetVehicles++;

                PatchRecord record;
                // A record under this handle is trusted only if its stored address matches the
                // current one.
                if (_patched.TryGetValue(vehicle.Handle, out record))
                {
                    if (record.VehicleAddress != vehicle.VehicleAddress)
                    {
                        // The script handle has been reused for another
                        // entity. Never write through the old address.
                        _patched.Remove(vehicle.Handle);
                        // After the stale record is dropped, the vehicle is counted and skipped if
                        // the library already reports data for this handle; otherwise it falls
                        // through to a fresh patch. A lookup that set the core unavailable returns
                        // at once, so no further vehicles are touched.
                        if (HasReplacement(vehicle.Handle, summary))
                        {
                            summary.SkippedReusedHandle++;
                            if (summary.HandlingReplacementUnavailable)
                                return summary;
                            continue;
                        }
                    }
                    else
                    {
                        MaintainExisting(vehicle, record, summary);
                        // Maintenance may have set the core unavailable; return at once so no
                        // further vehicles are touched.
                        if (summary.HandlingReplacementUnavailable)
                            return summary;
                        continue;
                    }
                }

                PatchNewVehicle(vehicle, summary);
                if (summary.HandlingReplacementUnavailable)
                    return summary;
            }

            // Copied again after the loop to report the core's final state.
            summary.HandlingReplacementUnavailable = _handlingReplacementUnavailable;
            summary.LastError = _lastError;
            return summary;
        }

        /// <summary>
        /// Restores a record only when the probe still maps its handle to the stored address and
        /// the library still reports the same pointer pair. The bias values are written back only
        /// if both still hold 1.0, so a later change made by someone else is kept. A failed check
        /// skips that vehicle; an exception ends the loop before the clear.
        /// </summary>
        public void RestoreAll()
        {
            if (_handlingReplacementUnavailable)
                return;

            foreach (KeyValuePair<int, PatchRecord> pair in _patched)
            {
                int handle = pair.Key;
                PatchRecord record = pair.Value;

                try
                {
                    IntPtr currentAddress;
                    if (!_vehicleProbe.TryGetCurrentAddress(
                        handle,
                        out currentAddress) ||
                        currentAddress != record.VehicleAddress)
                    {
                        // Skips without writing if the vehicle is missing from the latest
                        // snapshot, no longer exists, or its handle now points at another entity.
                        continue;
                    }

                    IntPtr original;
                    IntPtr replacement;
                    if (!_handlingReplacement.GetHandlingData(
                        handle,
                        out original,
                        out replacement))
                    {
                        continue;
                    }

                    // Another replacement now owns this handle, so neither its memory nor its
                    // enable state is touched.
                    if (replacement != record.ReplacedHandling ||
                        original != record.OriginalHandling)
                    {
                        continue;
                    }

                    float currentFront = _memory.ReadFloat(replacement,
                        DriveBiasFrontOffset);
                    float currentRear = _memory.ReadFloat(replacement,
                        DriveBiasRearOffset);

                    if (NearlyEqual(currentFront, EqualSplitInternalValue) &&
                        NearlyEqual(currentRear, EqualSplitInternalValue))
                    {
                        _memory.WriteFloat(replacement, DriveBiasFrontOffset,
                            record.OriginalFront);
                        _memory.WriteFloat(replacement, DriveBiasRearOffset,
                            record.OriginalRear);
                    }

                    IntPtr current;
                    // Disable runs even when the values were left as found, so the replacement
                    // this core enabled is removed either way; its result is not checked.
                    _handlingReplacement.Disable(handle, out current);
                }
                catch (Exception ex)
                {
                    _handlingReplacementUnavailable = true;
                    _lastError = ex.GetType().FullName + ": " + ex.Message;
                    return;
                }
            }

            // Reached, and the records cleared, only when the loop finishes without an exception.
            _patched.Clear();
        }

        /// <summary>
        /// Returns true when the library reports handling data for the handle. An exception sets
        /// the core unavailable and also returns true, so the caller takes the skip path.
        /// </summary>
        private bool HasReplacement(int handle, ApplySummary summary)
        {
            try
            {
                IntPtr original;
                IntPtr replacement;
                return _handlingReplacement.GetHandlingData(
                    handle,
                    out original,
                    out replacement);
            }
            catch (Exception ex)
            {
                MarkUnavailable(ex, summary);
                return true;
            }
        }

        /// <summary>
        /// Re-checks an already patched vehicle on each tick and never writes. If the library has
        /// no data, the record is dropped and the vehicle is patched again. If the pointers
        /// changed, the record is dropped as taken over. Otherwise the bias is read back and the
        /// vehicle is counted as maintained or as overridden.
        /// </summary>
        private void MaintainExisting(
            IVehicleInfo vehicle,
            PatchRecord record,
            ApplySummary summary)
        {
            try
            {
                IntPtr original;
                IntPtr replacement;
                if (!_handlingReplacement.GetHandlingData(
                    vehicle.Handle,
                    out original,
                    out replacement))
                {
                    // Drop the old record first, so PatchNewVehicle can store a new one under the
                    // same handle.
                    _patched.Remove(vehicle.Handle);
                    PatchNewVehicle(vehicle, summary);
                    return;
                }

                if (replacement != record.ReplacedHandling ||
                    original != record.OriginalHandling)
                {
                    // Another replacement now controls this vehicle. Do not fight it.
                    _patched.Remove(vehicle.Handle);
                    summary.SkippedExistingReplacement++;
                    return;
                }

                // Once a vehicle is flagged, its values are not read again, so it stays counted as
                // overridden while the record exists.
                if (record.ExternalOverride)
                {
                    summary.ExternalOverrides++;
                    return;
                }

                float currentFront = _memory.ReadFloat(
                    record.ReplacedHandling,
                    DriveBiasFrontOffset);
                float currentRear = _memory.ReadFloat(
                    record.ReplacedHandling,
                    DriveBiasRearOffset);

                if (NearlyEqual(currentFront, EqualSplitInternalValue) &&
                    NearlyEqual(currentRear, EqualSplitInternalValue))
                {
                    summary.AlreadyPatched++;
                }
                else
                {
                    // The values changed away from 1.0 after the patch; flag the record and leave
                    // them as they are instead of writing again.
                    record.ExternalOverride = true;
                    summary.ExternalOverrides++;
                }
            }
            catch (Exception ex)
            {
                MarkUnavailable(ex, summary);
            }
        }

        /// <summary>
        /// Works in order: skip a vehicle that already has a replacement, enable one, re-check the
        /// entity, confirm a separate replacement pointer, save the previous bias, then write 1.0
        /// to both fields. The record is stored only after the writes, so a failure at any earlier
        /// step leaves no record.
        /// </summary>
        private void PatchNewVehicle(IVehicleInfo vehicle, ApplySummary summary)
        {
            try
            {
                IntPtr existingOriginal;
                IntPtr existingReplacement;
                // An existing replacement is left alone, whoever created it.
                if (_handlingReplacement.GetHandlingData(
                    vehicle.Handle,
                    out existingOriginal,
                    out existingReplacement))
                {
                    summary.SkippedExistingReplacement++;
                    return;
                }

                IntPtr enabledReplacement;
                bool enabled = _handlingReplacement.Enable(
                    vehicle.Handle,
                    out enabledReplacement);

                if (enabledReplacement == IntPtr.Zero)
                {
                    // A null replacement pointer means no replacement was
                    // created for this vehicle.
                    summary.Failed++;
                    return;
                }

                // A non-Zero script handle can refer to another entity after a
                // pool slot is reused. Re-check the vehicle before separately
                // reading and writing the replacement table.
                IntPtr revalidatedAddress;
                if (!_vehicleProbe.TryGetCurrentAddress(
                    vehicle.Handle,
                    out revalidatedAddress) ||
                    revalidatedAddress != vehicle.VehicleAddress)
                {
                    summary.Failed++;
                    return;
                }

                IntPtr original;
                IntPtr replacement;
                bool dataAvailable = _handlingReplacement.GetHandlingData(
                    vehicle.Handle,
                    out original,
                    out replacement);

                // A missing, zero, or same-as-original pointer means there is no separate copy;
                // writing to it would change the original block rather than a per-vehicle copy.
                if (!dataAvailable ||
                    replacement == IntPtr.Zero ||
                    replacement == original)
                {
                    // Undo only an Enable that reported success, and only if the handle still
                    // points at the same entity.
                    if (enabled)
                    {
                        if (_vehicleProbe.TryGetCurrentAddress(
                            vehicle.Handle,
                            out revalidatedAddress) &&
                            revalidatedAddress == vehicle.VehicleAddress)
                        {
                            IntPtr current;
                            _handlingReplacement.Disable(vehicle.Handle,
                                out current);
                        }
                    }

                    summary.Failed++;
                    return;
                }

                PatchRecord record = new PatchRecord();
                record.VehicleAddress = vehicle.VehicleAddress;
                record.OriginalHandling = original;
                record.ReplacedHandling = replacement;
                // Values read from the replacement right after Enable are saved as the ones
                // RestoreAll writes back.
                record.OriginalFront = _memory.ReadFloat(
                    replacement,
                    DriveBiasFrontOffset);
                record.OriginalRear = _memory.ReadFloat(
                    replacement,
                    DriveBiasRearOffset);

                _memory.WriteFloat(replacement, DriveBiasFrontOffset,
                    EqualSplitInternalValue);
                _memory.WriteFloat(replacement, DriveBiasRearOffset,
                    EqualSplitInternalValue);

                // Indexer assignment, so any entry already under this handle is replaced.
                _patched[vehicle.Handle] = record;
                summary.NewlyPatched++;
            }
            catch (Exception ex)
            {
                MarkUnavailable(ex, summary);
            }
        }

        /// <summary>
        /// Sets the core unavailable, copies the error into this summary, and counts the current
        /// vehicle as failed.
        /// </summary>
        private void MarkUnavailable(Exception ex, ApplySummary summary)
        {
            _handlingReplacementUnavailable = true;
            _lastError = ex.GetType().FullName + ": " + ex.Message;
            summary.HandlingReplacementUnavailable = true;
            summary.LastError = _lastError;
            summary.Failed++;
        }

        private static bool NearlyEqual(float left, float right)
        {
            return Math.Abs(left - right) <= FloatTolerance;
        }
    }
}
