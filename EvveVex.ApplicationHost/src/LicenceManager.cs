/*
 * Holds the current licence key, stores it in the data store, and enforces it against running data
 * sources. A component factory reports each data source as it starts, and that source is counted
 * and checked against licence validity and the concurrent limit. Updating the licence raises
 * LicenceUpdated. A handler registered in the constructor then re-checks every resolved data
 * source before UpdateLicence returns. Timers from CreateLicenceMonitor re-validate the licence
 * periodically and run a caller-supplied action while it fails. Every read or replacement of the
 * licence goes through one lock, and when no key is loaded the getters answer from a keyless
 * Validate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using EvveVex.ApplicationHost.Properties;
using EvveVex.Model;
using EvveVex.Properties;
using IPSK;
using log4net;
using Timer = System.Timers.Timer;

namespace EvveVex.ApplicationHost
{
    public sealed class LicenceManager : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);
        /// <summary>
        /// The key is stored under the class name, so renaming the class means a key stored under
        /// the old name is no longer found.
        /// </summary>
        private static readonly string DataStoreNamespace = typeof (LicenceManager).Name;
        private const string DataStoreLicenceKey = "Licence";
        private const string ApplicationName = "EvveVex";
        private readonly SimpleEventSource _eventSource;
        private readonly IDependencyResolver _dependencyResolver;
        private readonly IDataStore _dataStore;
        /// <summary>
        /// Null until a non-blank key is loaded. It is replaced and read only under _licenceLock.
        /// </summary>
        private Validate _licence;
        private const string ConcurrentDataSourceFeatureKey = "Concurrent Data Sources";
        /// <summary>
        /// Data sources that have been initialised and not yet disposed. It is changed with
        /// Interlocked so that concurrent initialise and dispose events do not lose updates.
        /// </summary>
        private int _runningDataSourceCount;
        private readonly object _licenceLock = new object ();
        /// <summary>
        /// Live timers from CreateLicenceMonitor. Each one removes itself from this list when
        /// disposed.
        /// </summary>
        private readonly List<Timer> _licenceMonitors = new List<Timer> ();

        internal LicenceManager (IDependencyResolver dependencyResolver)
        {
            // Throws when no resolver is given or when it cannot supply an IDataStore, so
            // _dataStore is never null after construction.
            _dependencyResolver = dependencyResolver ?? throw new ArgumentNullException (nameof (dependencyResolver));
            _dataStore = _dependencyResolver.Resolve<IDataStore> ();
            if (_dataStore == null)
                throw new ArgumentException (string.Format (EvveVexResources.ServiceCouldNotBeResolved, nameof (IDataStore)));

            _eventSource = new SimpleEventSource (ComponentName.Create (typeof (LicenceManager).FullName), dependencyResolver);
            _eventSource.Status.AddMessage (new LogMessage (DateTime.UtcNow, "This is a system event source that cannot be modified."));

            Log.Debug ("Licence manager is running.");
            Notify ("Start", "Licence manager is running.");

            // Registered here so that any licence update re-checks every running data source. The
            // handler blocks the thread that raised the event, so UpdateLicence returns only after
            // the check finishes.
            LicenceUpdated += delegate
            {
                var wait = new SemaphoreSlim (0);
                try
                {
                    // Note: We can't wait for the task to complete without blocking the thread the operation is running on
                    Task.Run (async () =>
                    {
                        try
                        {
                            // Failures are logged. The semaphore is released in finally so the
                            // waiting thread is freed even when validation throws or is cancelled.
                            await ValidateAllDataSources (_dependencyResolver.GetHostingEnvironment ().CancellationToken).ConfigureAwait (false);
                        }
                        catch (Exception e)
                        {
                            Log.Error ("An error occurred while running a data source licence check following a licence update.", e);
                        }
                        finally
                        {
                            wait.Release ();
                        }
                    });
                    wait.Wait ();
                }
                finally
                {
                    // Disposal happens only after Wait has returned, which means Release has
                    // already run.
                    wait?.Dispose ();
                }
            };
        }

        public void MonitorComponentFactory (IComponentFactory componentFactory)
        {
            if (componentFactory == null)
                throw new ArgumentNullException (nameof (componentFactory));

            // Removing the handler first means repeated calls with the same factory leave a single
            // subscription. Removing a handler that is not attached does nothing.
            componentFactory.ComponentInitialized -= ComponentInitializedHandler;
            componentFactory.ComponentInitialized += ComponentInitializedHandler;
        }

        private void ComponentInitializedHandler (object sender, ComponentInitializationEventArgs args)
        {
            // Only IDataPool components are counted and checked; any other component falls through
            // untouched.
            switch (args.Component)
            {
                case IDataPool dataSource:
                    dataSource.Disposed += delegate
                    {
                        Interlocked.Decrement (ref _runningDataSourceCount);
                    };
                    // The count is raised before validation so the new data source counts toward
                    // the limit. Example: with a limit of 2 and two already running, the third
                    // makes the count 3, which exceeds 2, so it is stopped.
                    Interlocked.Increment (ref _runningDataSourceCount);

                    // Errors are logged here rather than thrown back to whoever raised the
                    // factory's event.
                    try
                    {
                        ValidateDataSource (dataSource);
                    }
                    catch (Exception e)
                    {
                        Log.Error ($"An error occurred while running a data source licence check on data source {dataSource.ComponentName.DisplayName}.", e);
                    }
                    break;
            }
        }

        private void Notify (string name, string message, params EventProperty[] properties)
        {
            var e = new Event ();
            e.Source = typeof (LicenceManager).FullName;
            e.Category = "Licensing";
            e.SourceSystem = ApplicationInformation.GetDnsHostName ("localhost");
            e.Name = name;
            e.Message = message;
            e.Properties = new List<EventProperty> (properties);
        }

        private void LoadLicence (string licenceKey)
        {
            lock (_licenceLock)
            {
                // A new Validate replaces the old one as a whole, so a reader holding the lock
                // sees either the old licence or the new one.
                _licence = new Validate
                {
                    Key = licenceKey,
                    secretPhase = ApplicationName
                };

                // This is called while the lock is held. The logging method locks again, which is
                // allowed because Monitor locks are re-entrant on the same thread.
                WriteLicenceSummaryToLog ();
            }
        }

        internal void LoadLicence ()
        {
            // A missing or blank stored key leaves the current licence unchanged, which is null on
            // a first start.
            var licence = _dataStore.GetValue<string> (DataStoreNamespace, DataStoreLicenceKey);
            if (string.IsNullOrWhiteSpace (licence))
                return;

            LoadLicence (licence);
        }

        public void UpdateLicence (string licenceKey)
        {
            if (string.IsNullOrWhiteSpace (licenceKey))
                throw new ArgumentException (Resources.LicenceManager_LicenceKeyIsInvalid, nameof (licenceKey));

            // The key is stored before loading so it survives a restart even if a later step
            // throws. The event is raised last so its handlers see the new licence.
            _dataStore.SetValue (DataStoreNamespace, DataStoreLicenceKey, licenceKey);

            LoadLicence (licenceKey);

            OnLicenceUpdated ();
        }

        private void ValidateDataSource (IDataPool dataSource)
        {
            string message;
            // An invalid, expired or wrong-machine licence stops this data source immediately.
            if (!GetIsValid ())
            {
                message = $"The application does not have a valid EvveVex licence.  Data source \"{dataSource.ComponentName}\" will be stopped.";
                Log.Warn (message);
                Notify ("Invalid Licence", message);

                dataSource.Dispose ();
                return;
            }

            // A limit of 0 means unlimited and a negative limit means none are allowed. A positive
            // limit is compared with the running count, which already includes this data source;
            // for example, a limit of 3 with a count of 4 stops it.
            var maximumDataSourceCount = GetConcurrentDataSourceLimit ();

            if (maximumDataSourceCount != 0 && (_runningDataSourceCount > maximumDataSourceCount || maximumDataSourceCount < 0))
            {
                message = $"The number of running data sources exceeds the maximum number allowed by the licence.  Data source \"{dataSource.ComponentName}\" will be stopped.";
                Log.Warn (message);
                Notify ("Warning", message);

                dataSource.Dispose ();
            }

            // Text used for the limit: -1 gives none, 0 gives unlimited, and 5 gives 5.
            var limitString = maximumDataSourceCount < 0
                ? "none"
                : maximumDataSourceCount == 0
                    ? "unlimited"
                    : maximumDataSourceCount.ToString ();
            message = $"Running data sources: {_runningDataSourceCount}/{limitString} (running/allowed)";
            Log.Warn (message);
            Notify ("Information", message, EventProperty.Create ("Running Data Sources", _runningDataSourceCount));
        }

        private async Task ValidateAllDataSources (CancellationToken cancellationToken)
        {
            // Resolves the current data pools. When there are none, it returns without logging
            // anything.
            var dataSources = (await EvveVexExtensions.ResolveComponents<IDataPool> (null, cancellationToken).ConfigureAwait (false))
                .ToArray ();

            if (dataSources.Length == 0)
                return;

            string message;
            if (!GetIsValid ())
            {
                message = "The application does not have a valid EvveVex licence.  All data sources will be stopped.";
                Log.Warn (message);
                Notify ("Invalid Licence", message);

                foreach (var dataSource in dataSources)
                    dataSource.Dispose ();

                return;
            }

            var maximumDataSourceCount = GetConcurrentDataSourceLimit ();
            var dataSourceCount = dataSources.Length;

            if (maximumDataSourceCount != 0 && (dataSources.Length > maximumDataSourceCount || maximumDataSourceCount < 0))
            {
                // Reversing the list and taking the excess stops the last-resolved sources and
                // keeps the first ones. Example: 5 sources with a limit of 3 stop the last 2,
                // leaving dataSourceCount at 3. With a limit of -1 the take count is 6, more than
                // the length, so all 5 stop and the count reaches 0.
                foreach (var dataSource in dataSources.Reverse ().Take (dataSources.Length - maximumDataSourceCount).ToArray ())
                {
                    message = $"The number of running data sources exceeds the maximum number allowed by the licence.  Data source \"{dataSource.ComponentName}\" will be stopped.";
                    Log.Warn (message);
                    Notify ("Warning", message);

                    dataSource.Dispose ();

                    --dataSourceCount;
                }
            }

            // Resolved again after stopping, without cancellation, to report which data sources
            // remain.
            var runningDataSourceNames = (await EvveVexExtensions.ResolveComponents<IDataPool> (null, CancellationToken.None).ConfigureAwait (false))
                .Select (i => new
                {
                    i.ComponentName,
                    Type = i.GetType ().FullName
                })
                .ToArray ();

            var limitString = maximumDataSourceCount < 0
                ? "none"
                : maximumDataSourceCount == 0
                    ? "unlimited"
                    : maximumDataSourceCount.ToString ();
            // Reports the count computed above, not the length of the second resolve.
            message = $"Running data sources: {dataSourceCount}/{limitString} (running/allowed)";
            Log.Warn (message);
            Notify ("Information", message, EventProperty.Create ("Running Data Sources", runningDataSourceNames));
        }

        /// <summary>
        /// Throwing form of the check, used by licence monitors. Reasons are tested in a fixed
        /// order: not set, invalid, wrong machine, expired. The first failure becomes the exception
        /// message.
        /// </summary>
        private void ValidateLicence ()
        {
            lock (_licenceLock)
            {
                if (_licence == null)
                    throw new ApplicationHostException (Resources.LicenceManager_LicenceHasNotBeenSet);
                if (!_licence.IsValid)
                    throw new ApplicationHostException (Resources.LicenceManager_LicenceKeyIsInvalid);

                if (!_licence.IsOnRightMachine)
                    throw new ApplicationHostException (Resources.LicenceManager_LicenceKeyIsForAnotherMachine);

                if (_licence.IsExpired)
                    throw new ApplicationHostException (string.Format (CultureInfo.CurrentCulture, Resources.LicenceManager_LicenceKeyHasExpired, _licence.ExpireDate));
            }
        }

        /// <summary>
        /// Each value takes the lock separately and falls back to a keyless Validate when no
        /// licence is loaded.
        /// </summary>
        public LicenceInformation GetLicenceInformation ()
        {
            return new LicenceInformation (GetMachineIdentifierInternal (), GetIsOnRightMachine (), GetUtcLicenceExpiryTime (),
                new Dictionary<string, object>
                {
                    [ConcurrentDataSourceFeatureKey] = GetConcurrentDataSourceLimit ()
                });
        }

        [SuppressMessage ("ReSharper", "InconsistentlySynchronizedField")]
        private bool GetIsOnRightMachine ()
        {
            lock (_licenceLock)
                return (_licence ?? new Validate ()).IsOnRightMachine;
        }

        [SuppressMessage ("ReSharper", "InconsistentlySynchronizedField")]
        private int GetMachineIdentifierInternal ()
        {
            lock (_licenceLock)
                return (_licence ?? new Validate ()).MachineCode;
        }

        /// <summary>
        /// Static and independent of any loaded licence: reads this machine's code from a fresh
        /// Validate, so it works without a manager instance.
        /// </summary>
        internal static int GetMachineIdentifier ()
        {
            return new Validate ().MachineCode;
        }

        /// <summary>
        /// The expiry is converted to UTC inside the lock. With no licence loaded, it comes from a
        /// keyless Validate.
        /// </summary>
        internal DateTime GetUtcLicenceExpiryTime ()
        {
            DateTime expiry;
            lock (_licenceLock)
            {
                expiry = (_licence ?? new Validate ()).ExpireDate;
                expiry = expiry.ToUniversalTime ();
            }

            return expiry;
        }

        /// <summary>
        /// Non-throwing check used by data source validation. Expiry is judged by comparing the UTC
        /// expiry with the current UTC time, not by IsExpired.
        /// </summary>
        private bool GetIsValid ()
        {
            lock (_licenceLock)
            {
                var licence = _licence ?? new Validate ();
                return licence.IsValid
                       && licence.ExpireDate.ToUniversalTime () > DateTime.UtcNow
                       && licence.IsOnRightMachine;
            }
        }

        /// <summary>
        /// Returns MaxAssets unchanged. Data source validation treats 0 as unlimited and a negative
        /// value as no data sources allowed.
        /// </summary>
        internal int GetConcurrentDataSourceLimit ()
        {
            lock (_licenceLock)
                return (_licence ?? new Validate ()).MaxAssets;
        }

        private void WriteLicenceSummaryToLog ()
        {
            lock (_licenceLock)
            {
                var licence = _licence ?? new Validate ();
                Log.Debug ("Licence details:");

                // An invalid or wrong-machine licence logs both machine codes and stops there. An
                // expired licence adds its expiry date. Only a usable licence logs its limit.
                if (!licence.IsValid || !licence.IsOnRightMachine)
                {
                    Log.DebugFormat (CultureInfo.CurrentCulture, "  Machine Identifier (Licence): {0}", licence.DecodedMachineCode);
                    Log.DebugFormat (CultureInfo.CurrentCulture, "  Machine Identifier (Actual): {0}", licence.MachineCode);
                    Log.Warn ("  Valid: No");

                    return;
                }

                if (licence.IsExpired)
                {
                    Log.DebugFormat (CultureInfo.CurrentCulture, "  Machine Identifier (Licence): {0}", licence.DecodedMachineCode);
                    Log.DebugFormat (CultureInfo.CurrentCulture, "  Machine Identifier (Actual): {0}", licence.MachineCode);
                    Log.Warn ("  Valid: No");
                    Log.DebugFormat (CultureInfo.CurrentCulture, "  Expired on: {0:F}", licence.ExpireDate);

                    return;
                }

                Log.DebugFormat (CultureInfo.CurrentCulture, "  Machine Identifier (Licence): {0}", licence.DecodedMachineCode);
                Log.DebugFormat (CultureInfo.CurrentCulture, "  Machine Identifier (Actual): {0}", licence.MachineCode);
                Log.Debug ("  Valid: Yes");
                Log.DebugFormat (CultureInfo.CurrentCulture, "  Valid until: {0:F}", licence.ExpireDate);
                Log.DebugFormat (CultureInfo.CurrentCulture, "  Maximum concurrent data source connections: {0}",
                    licence.MaxAssets > 0 ? licence.MaxAssets.ToString (CultureInfo.CurrentCulture) : "unlimited");
            }
        }

        internal Timer CreateLicenceMonitor (TimeSpan licenceCheckPeriod, Action invalidLicenceAction)
        {
            if (invalidLicenceAction == null)
                throw new ArgumentNullException (nameof (invalidLicenceAction));

            Log.DebugFormat (CultureInfo.CurrentCulture, "Starting periodic licence check.  Period: {0}", licenceCheckPeriod);

            // AutoReset repeats the check every period. The interval is set in milliseconds, and
            // System.Timers.Timer rejects a period of zero or less.
            var timer = new Timer
            {
                AutoReset = true,
                Interval = licenceCheckPeriod.TotalMilliseconds
            };

            // Keeps the list limited to live timers when a caller disposes the returned timer
            // directly.
            timer.Disposed += delegate { _licenceMonitors.Remove (timer); };

            // Runs on a thread-pool thread each period. While the licence stays invalid, the
            // action runs again on every tick.
            timer.Elapsed += delegate
            {
                Log.Debug ("Running licence check.");
                try
                {
                    ValidateLicence ();
                }
                catch (Exception e)
                {
                    Log.WarnFormat (CultureInfo.CurrentCulture, "The licence is invalid.  Reason: {0}", e.Message);
                    invalidLicenceAction ();
                }
            };

            _licenceMonitors.Add (timer);

            timer.Start ();

            return timer;
        }

        public void Dispose ()
        {
            // Returns early when no monitors are live.
            if (!_licenceMonitors.Any ())
                return;

            // Iterates over a copy because each timer's Disposed handler removes that timer from
            // the list during the loop.
            foreach (var timer in _licenceMonitors.ToArray ())
                timer.Dispose ();

            _licenceMonitors.Clear ();
        }

        public event EventHandler<LicenceUpdatedEventArgs> LicenceUpdated;

        private void OnLicenceUpdated ()
        {
            // Handlers run synchronously on this thread, including the revalidation handler from
            // the constructor, and receive a fresh licence snapshot.
            LicenceUpdated?.Invoke (this, new LicenceUpdatedEventArgs (GetLicenceInformation ()));
        }
    }
}
