/*
 * Every half second, this script copies the world's vehicles into plain records, passes them to
 * the core for patching, and logs a short summary only when the counts change. The constructor
 * asks the API factory for a verified helper library. If there is none, the core stays null and
 * each tick only re-reports the startup error, which is shown once. The known-vehicle dictionary
 * is the same instance the probe holds, so the probe's handle checks always see the snapshot
 * rebuilt at the start of the latest tick. When the script is aborted, the core restores the
 * vehicles it still tracks.
 */
using System;
using System.Collections.Generic;

using GTA;

namespace AllCars4x4
{
    public sealed class AllCars4x4 : Script
    {
        private readonly AllCars4x4Core _core;
        private readonly ScriptVehicleProbe _vehicleProbe;
        /// <summary>
        /// Game install directory, used to find the helper library files and as the root of the log
        /// folder.
        /// </summary>
        private readonly string _gameRoot;
        /// <summary>
        /// Kept so that every tick in the disabled state can pass the same reason to
        /// ReportUnavailable, which shows it only once.
        /// </summary>
        private readonly string _startupError;
        /// <summary>
        /// Set after the first report, so the log line and the subtitle appear at most once for the
        /// life of the script.
        /// </summary>
        private bool _reportedUnavailable;
        /// <summary>
        /// Cleared and refilled on each tick; it holds only vehicles whose reads all succeeded
        /// during that tick.
        /// </summary>
        private readonly List<IVehicleInfo> _vehicles = new List<IVehicleInfo>();

        // Patch records keep raw vehicle addresses. Only resolve a handle whose
        // vehicle belongs to the current pool snapshot.
        private readonly Dictionary<int, Vehicle> _knownVehicles =
            new Dictionary<int, Vehicle>();

        /// <summary>
        /// Key of the last logged counters; because it starts empty, the first completed scan is
        /// always logged.
        /// </summary>
        private string _lastLoggedSummary = string.Empty;
        /// <summary>
        /// Text of the last per-vehicle read error, so identical repeated failures are logged only
        /// once until the message changes.
        /// </summary>
        private string _lastReadError = string.Empty;

        public AllCars4x4()
        {
            _gameRoot = AppDomain.CurrentDomain.BaseDirectory;
            // Passes the dictionary instance itself, so clearing and refilling it in OnTick is
            // visible to the probe.
            _vehicleProbe = new ScriptVehicleProbe(_knownVehicles);

            string startupError;
            IHandlingReplacement handlingReplacement =
                HandlingReplacementApi.CreateAvailable(_gameRoot, out startupError);
            _startupError = startupError;

            if (handlingReplacement == null)
            {
                _core = null;
                ReportUnavailable(startupError);
            }
            else
            {
                _core = new AllCars4x4Core(
                    handlingReplacement,
                    new HandlingMemory(),
                    _vehicleProbe);
            }

            // Ticks every 500 ms, so a newly spawned vehicle is handled on the next pass.
            Interval = 500;
            Tick += OnTick;
            Aborted += OnAborted;
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (_core == null)
            {
                ReportUnavailable(_startupError);
                return;
            }

            // Both collections are rebuilt from scratch, so from here on the probe can no longer
            // resolve a vehicle that has left the pool.
            _vehicles.Clear();
            _knownVehicles.Clear();

            foreach (Vehicle vehicle in World.GetAllVehicles())
            {
                if (vehicle == null)
                    continue;

                try
                {
                    if (!vehicle.Exists())
                        continue;

                    IntPtr vehicleAddress = vehicle.MemoryAddress;
                    // The core would reject a zero address anyway; skipping it here also keeps it
                    // out of the known-vehicle map.
                    if (vehicleAddress == IntPtr.Zero)
                        continue;

                    Model model = vehicle.Model;
                    bool isCar = model.IsCar;
                    bool isQuadBike = model.IsQuadBike;
                    int wheelCount = vehicle.Wheels.Count;

                    _vehicles.Add(new ScriptVehicleInfo(
                        vehicle.Handle,
                        vehicleAddress,
                        isCar,
                        isQuadBike,
                        wheelCount));
                    // Uses indexer assignment rather than Add, so a duplicate handle in one
                    // enumeration overwrites the entry instead of throwing.
                    _knownVehicles[vehicle.Handle] = vehicle;
                }
                catch (Exception ex)
                {
                    // A vehicle can disappear between pool enumeration and
                    // these reads. Skip it this pass and resume next tick.
                    string readError = ex.GetType().FullName + ": " + ex.Message;
                    if (!String.Equals(
                        _lastReadError,
                        readError,
                        StringComparison.Ordinal))
                    {
                        _lastReadError = readError;
                        Log("A vehicle disappeared while being inspected and was skipped. " +
                            readError);
                    }

                    continue;
                }
            }

            ApplySummary summary = _core.Apply(_vehicles);
            // The core flag may have been set during this tick or an earlier one; either way,
            // output switches to the one-time unavailable message and scan summaries stop.
            if (summary.HandlingReplacementUnavailable)
            {
                ReportUnavailable(summary.LastError);
                return;
            }

            // The key leaves out the target and non-target counts, so traffic changing on its own
            // causes no log line. For example, "3/10/0/0/1/0" is logged once and again only after
            // one of these six counts changes.
            string logKey =
                summary.NewlyPatched + "/" +
                summary.AlreadyPatched + "/" +
                summary.SkippedExistingReplacement + "/" +
                summary.SkippedReusedHandle + "/" +
                summary.ExternalOverrides + "/" +
                summary.Failed;

            if (!String.Equals(
                _lastLoggedSummary,
                logKey,
                StringComparison.Ordinal))
            {
                _lastLoggedSummary = logKey;
                Log("Scan: targets=" +
                    summary.TargetVehicles +
                    ", new=" +
                    summary.NewlyPatched +
                    ", maintained=" +
                    summary.AlreadyPatched +
                    ", skippedExisting=" +
                    summary.SkippedExistingReplacement +
                    ", skippedReusedHandle=" +
                    summary.SkippedReusedHandle +
                    ", externalOverrides=" +
                    summary.ExternalOverrides +
                    ", failed=" +
                    summary.Failed + ".");
            }
        }

        private void OnAborted(object sender, EventArgs e)
        {
            // A null core never patched anything, so there is nothing to restore.
            if (_core != null)
                _core.RestoreAll();
        }

        private void ReportUnavailable(string reason)
        {
            if (_reportedUnavailable)
                return;

            _reportedUnavailable = true;
            string message = "AllCars4x4 is not active. " + reason;
            Log(message);
            // Shows the subtitle for 10000 ms and points to the same file that Log appends to.
            GTA.UI.Screen.ShowSubtitle(
                "AllCars4x4 is not active. See scripts\\AllCars4x4-4WD.log.",
                10000);
        }

        private void Log(string message)
        {
            try
            {
                // Creates the scripts folder if it is missing, so the first append does not fail
                // on a missing directory.
                string scriptsDir = System.IO.Path.Combine(_gameRoot, "scripts");
                System.IO.Directory.CreateDirectory(scriptsDir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(scriptsDir, "AllCars4x4-4WD.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                    " " +
                    message +
                    Environment.NewLine);
            }
            catch
            {
                // File logging is diagnostic only and must never throw.
            }
        }
    }

    /// <summary>
    /// Fixed snapshot of the values read for one vehicle in one tick, so the core decides without
    /// touching game objects.
    /// </summary>
    public sealed class ScriptVehicleInfo : IVehicleInfo
    {
        public ScriptVehicleInfo(
            int handle,
            IntPtr vehicleAddress,
            bool isCar,
            bool isQuadBike,
            int wheelCount)
        {
            Handle = handle;
            VehicleAddress = vehicleAddress;
            IsCar = isCar;
            IsQuadBike = isQuadBike;
            WheelCount = wheelCount;
        }

        public int Handle { get; private set; }
        public IntPtr VehicleAddress { get; private set; }
        public bool IsCar { get; private set; }
        public bool IsQuadBike { get; private set; }
        public int WheelCount { get; private set; }
    }

    /// <summary>
    /// Answers the core's address re-checks from the latest tick's vehicle map. A handle not seen
    /// in that tick resolves to false, even if the game still has the vehicle.
    /// </summary>
    public sealed class ScriptVehicleProbe : IVehicleProbe
    {
        private readonly Dictionary<int, Vehicle> _vehicles;

        public ScriptVehicleProbe(Dictionary<int, Vehicle> vehicles)
        {
            _vehicles = vehicles;
        }

        public bool TryGetCurrentAddress(int handle, out IntPtr address)
        {
            address = IntPtr.Zero;

            Vehicle vehicle;
            if (!_vehicles.TryGetValue(handle, out vehicle) || vehicle == null)
                return false;

            try
            {
                if (!vehicle.Exists())
                    return false;

                address = vehicle.MemoryAddress;
                // A zero address counts as not found, matching the core's rule that a zero address
                // is never a target.
                return address != IntPtr.Zero;
            }
            catch
            {
                // Any exception while reading, such as the vehicle being removed, is reported as
                // not found with a zero address.
                address = IntPtr.Zero;
                return false;
            }
        }
    }
}
